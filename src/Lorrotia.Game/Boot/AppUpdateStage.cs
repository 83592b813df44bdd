using System.IO;
using System.Net.Http;
using Lorrotia.Brain.Session;
using Lorrotia.Core.Localization;
using Godot;
using FileAccess = Godot.FileAccess;

namespace Lorrotia.Game.Boot;

/// <summary>
/// Where the app update is in its flow.
/// </summary>
public enum AppUpdateStage
{
    /// <summary>
    /// Declared first so the default value of an AppUpdateStage field or variable is Idle.
    /// </summary>
    Idle,          // nothing in flight
    Checking,      // checking for an update
    UpToDate,      // the server's version is not newer than ours
    Downloading,   // bytes arriving
    ReadyToInstall, // downloaded and ready to install
    Failed,        // the check or download failed
}
