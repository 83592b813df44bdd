namespace Lorrotia.Core.World;

/// <summary>The standing of a front.</summary>
public enum FrontStatus { Active, Transformed, Culminated }

/// <summary>A story thread, as far as its open/resolved/failed standing goes.</summary>
public enum ThreadStatus { Open, Resolved, Failed }
