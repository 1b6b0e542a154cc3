using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// Each test starts the program that the build made, Fennevo.Tray.dll beside agent.ico, on the stand-in
/// for Windows in stubs/ (through LD_LIBRARY_PATH), types the user's lines and reads what the stand-in
/// printed. The program allows one copy at a time, so the tests stay in one class and run in turn.
/// </summary>
public class TrayTests
{
    const string Icon = "icon added: id 1, tooltip \"Fennevo Agent 0.8.3 · doppio clic per informazioni\"\n";
    const string Box = "box \"Fennevo Agent\":\nFennevo Agent 0.8.3 (beta)\n";
    const string Menu = "menu:\n  1  Fennevo Agent · informazioni\n  ----------\n  3  Chiudi icona (monitoraggio attivo)\n";

    static Process Start(string dir) => Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(dir, "Fennevo.Tray.dll")])
    {
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
    })!;

    /// <summary>Runs the program on the given lines; with close, the input ends after them.</summary>
    static string Run(string input, bool close = true, string? dir = null)
    {
        using var program = Start(dir ?? AppContext.BaseDirectory);
        program.StandardInput.Write(input);
        return End(program, close);
    }

    /// <summary>Waits for the program to end, killing it after 20 s, and returns what it printed.</summary>
    static string End(Process program, bool close = true)
    {
        if (close) program.StandardInput.Close(); else program.StandardInput.Flush();
        var exited = program.WaitForExit(20000);
        if (!exited) program.Kill();
        var output = program.StandardOutput.ReadToEnd();
        Assert.True(exited, output);
        Assert.Equal(0, program.ExitCode);
        return output;
    }

    static int Count(string output, string text) => output.Split(text).Length - 1;

    [Fact]
    public void StartRegistersAddsTheIconAndRemovesItAtTheEnd()
    {
        var output = Run("");
        Assert.StartsWith("restart registered: arguments \"\", flags 0\n" + Icon, output);
        Assert.EndsWith("icon removed: id 1\n", output);
    }

    [Fact]
    public void WithoutAgentIcoItExitsBeforeAddingAnIcon()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in new[] { "Fennevo.Tray.dll", "Fennevo.Tray.runtimeconfig.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(dir, file));
        Assert.Equal("restart registered: arguments \"\", flags 0\n", Run("", dir: dir));
    }

    [Fact]
    public void ASecondCopyExitsAtOnceWithoutAnIcon()
    {
        using var first = Start(AppContext.BaseDirectory);
        first.StandardOutput.ReadLine();
        Assert.Equal(Icon, first.StandardOutput.ReadLine() + "\n");
        var second = Run("");
        End(first);
        Assert.Equal("", second);
    }

    [Fact]
    public void ADoubleClickShowsTheInformation()
    {
        Assert.Contains(Box, Run("doubleclick\n"));
    }

    [Fact]
    public void TheMenuShowsTheInformationDoesNothingWhenClosedAndClosesTheIcon()
    {
        // The input stays open: only the last item can end the program.
        var output = Run("rightclick\n1\nmenukey\n\nrightclick\n3\n", close: false);
        Assert.Equal(3, Count(output, Menu));
        Assert.Equal(1, Count(output, Box));
        Assert.Equal(1, Count(output, "menu closed, nothing chosen"));
        Assert.EndsWith("icon removed: id 1\n", output);
    }

    [Fact]
    public void AfterExplorerRestartsTheIconIsAddedAgainAndReachesTheProgram()
    {
        Assert.Contains("every icon is gone\n" + Icon + Box, Run("explorer\ndoubleclick\n"));
    }

    [Fact]
    public void TheSessionMayEndAndTheIconIsRemoved()
    {
        Assert.EndsWith("session ending: the window answers 1\nicon removed: id 1\n", Run("logoff\n", close: false));
    }
}
