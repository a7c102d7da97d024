// Stand-in: the COM interop types of the Windows Script Host object model, with only the
// members that SetupForm calls. No COM is rebuilt here; on Windows the real interop types
// stand in their place. Under Mono, Marshal.GetTypeFromCLSID throws before these are used.
namespace IWshRuntimeLibrary
{
    public interface WshShell
    {
        object CreateShortcut(string pathLink);
    }

    public interface IWshShortcut
    {
        string Description { get; set; }
        string TargetPath { get; set; }
        string WorkingDirectory { get; set; }
        void Save();
    }
}
