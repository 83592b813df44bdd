/*
 * Native start-up hook the engine calls to bring up the game's managed side. It points the Godot
 * core assembly's native imports at the engine library handle it was given, fills the interop
 * function table, passes managed callbacks back through the out pointer, then registers script
 * types from this assembly. Any exception is printed to standard error and reported as failure.
 */
using System;
using System.Runtime.InteropServices;
using Godot;
using Godot.Bridge;
using Godot.NativeInterop;

namespace GodotPlugins.Game;

internal static class Main
{
    [UnmanagedCallersOnly(EntryPoint = "godotsharp_game_main_init")]
    private static godot_bool InitializeFromGameProject(
        IntPtr godotDllHandle,
        IntPtr outManagedCallbacks,
        IntPtr unmanagedCallbacks,
        int unmanagedCallbacksSize)
    {
        try
        {
            DllImportResolver dllImportResolver = new GodotDllImportResolver(godotDllHandle).OnResolveDllImport;

            var coreAssembly = typeof(GodotObject).Assembly;
            NativeLibrary.SetDllImportResolver(coreAssembly, dllImportResolver);

            // Initialize the native P/Invoke interop
            NativeFuncs.Initialize(unmanagedCallbacks, unmanagedCallbacksSize);

            ManagedCallbacks.Create(outManagedCallbacks);

            // At this point, we can call functions from Godot's C# API,
            // such as printing to the console.

            ScriptManagerBridge.LookupScriptsInAssembly(typeof(Main).Assembly);
            return godot_bool.True;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            // Failure is returned as a value because an exception must not escape an
            // UnmanagedCallersOnly method into native code.
            return false.ToGodotBool();
        }
    }
}
