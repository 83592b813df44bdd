namespace Lorrotia.Core.World;

/// <summary>Named bands of the day.</summary>
public enum TimeOfDay { Night, Dawn, Morning, Afternoon, Dusk, Evening }

/// <summary>The four seasons.</summary>
public enum Season { Spring, Summer, Autumn, Winter }
