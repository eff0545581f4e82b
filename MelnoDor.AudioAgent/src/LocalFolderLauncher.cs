/*
 * Opens a folder, or reveals a file inside its folder, in the desktop file manager. Windows uses
 * shell calls on a dedicated STA thread. macOS runs /usr/bin/open and waits for it. Every other
 * platform gets PlatformNotSupportedException. Failures become InvalidOperationException with a
 * user-facing message.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace MelnoDor.AudioAgent;

public static class LocalFolderLauncher
{
    public static async Task OpenAsync(string path, bool selectFile)
    {
        if (OperatingSystem.IsWindows())
        {
            await WindowsFolderLauncher.OpenAsync(path, selectFile);
            return;
        }
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException("Folder opening requires Windows or macOS.");
        using var process = Process.Start(FinderRequest(path, selectFile)) ?? throw new InvalidOperationException("Finder could not be opened.");
        await process.WaitForExitAsync();
        // A nonzero exit from open is the only failure signal checked here.
        if (process.ExitCode != 0) throw new InvalidOperationException("macOS could not open the requested folder. Check folder permissions.");
    }

    /// <summary>
    /// Builds the command without running it. ArgumentList passes the path as one argument, so
    /// spaces need no quoting. Relative paths are refused.
    /// </summary>
    public static ProcessStartInfo FinderRequest(string path, bool selectFile)
    {
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("An absolute local path is required.");
        var request = new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false };
        // -R makes Finder reveal the item in its folder instead of opening it.
        if (selectFile) request.ArgumentList.Add("-R");
        request.ArgumentList.Add(path);
        return request;
    }
}

[SupportedOSPlatform("windows")]
public static class WindowsFolderLauncher
{
    [DllImport("ole32.dll", CallingConvention = CallingConvention.Winapi)]
    private static extern int CoInitializeEx(nint reserved, uint initialization);
    [DllImport("ole32.dll", CallingConvention = CallingConvention.Winapi)]
    private static extern void CoUninitialize();
    [DllImport("shell32.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Unicode)]
    private static extern int SHParseDisplayName(string name, nint context, out nint item, uint attributes, out uint resultAttributes);
    [DllImport("shell32.dll", CallingConvention = CallingConvention.Winapi)]
    private static extern int SHOpenFolderAndSelectItems(nint item, uint count, nint children, uint flags);
    [DllImport("shell32.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Unicode)]
    private static extern nint ShellExecuteW(nint owner, string verb, string path, string? parameters, string? directory, int show);

    public static Task OpenAsync(string path, bool selectFile)
    {
        // Continuations run asynchronously, so awaiting code does not run on the launcher thread
        // inside SetResult or SetException.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            nint item = 0;
            var initialized = false;
            try
            {
                // 0x2 requests an apartment-threaded COM apartment, which matches the STA state
                // set before the thread starts.
                Marshal.ThrowExceptionForHR(CoInitializeEx(0, 0x2));
                initialized = true;
                if (selectFile)
                {
                    Marshal.ThrowExceptionForHR(SHParseDisplayName(path, 0, out item, 0, out _));
                    // With zero children, the parsed item itself is shown selected in its parent
                    // folder.
                    Marshal.ThrowExceptionForHR(SHOpenFolderAndSelectItems(item, 0, 0, 0));
                }
                else
                {
                    var result = ShellExecuteW(0, "open", path, null, null, 1);
                    // ShellExecuteW signals success with a value above 32. Anything at or below 32
                    // is an error code.
                    if (result.ToInt64() <= 32) throw new System.ComponentModel.Win32Exception(result.ToInt32(), "Windows could not open the folder.");
                }
                completion.SetResult();
            }
            catch (Exception exception)
            {
                // Every failure, including a bad HRESULT, is wrapped with its HResult shown in
                // hex.
                completion.SetException(new InvalidOperationException($"Windows could not open File Explorer (0x{exception.HResult:X8}). The local app may need to be restarted outside its restricted process environment.", exception));
            }
            finally
            {
                // The item list from SHParseDisplayName is freed here. COM is uninitialized only
                // when initialization succeeded.
                if (item != 0) Marshal.FreeCoTaskMem(item);
                if (initialized) CoUninitialize();
            }
        }) { IsBackground = true, Name = "Audio Lab folder launcher" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
}
