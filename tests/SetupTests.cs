// Runs setup's own install and uninstall. HOME must point at a scratch folder (the README's test
// command does so): the install folder, the Desktop, Mono's registry and, since Mono has no
// Programs folder, the Start Menu folder (made relative to the working directory) all lie there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ElnoDor;
using Microsoft.Win32;
using Xunit;
using Timer = System.Windows.Forms.Timer;

/// <summary>
/// Drives setup's SetupForm end to end through reflection on its private members, then checks the
/// installed files, the uninstall registry key and the Name=value shortcut files. The constructor
/// clears every path an install touches, and xUnit builds a new instance per test, so each test
/// starts from nothing. Install ticks the form's boxes and clicks Install once the window is shown.
/// Answering runs the code under test on this thread while a timer answers each message box it
/// raises and records the box captions, which the tests compare.
/// </summary>
public class SetupTests {
    private const string UninstallRegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PelsaLia";
    private static readonly string Home = Environment.GetEnvironmentVariable("HOME");
    private static readonly string InstallDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "PelsaLia");
    private static readonly string DesktopLink = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "PelsaLia.lnk");
    private static readonly string StartMenu = Path.Combine(Home, "PelsaLia");

    public SetupTests() {
        // This must come before any install: the Start Menu folder setup writes is relative, so it
        // lands at StartMenu only while the working directory is Home.
        Environment.CurrentDirectory = Home;
        // A Windows profile always has a Desktop folder; Mono's scratch HOME does not.
        Directory.CreateDirectory(Path.GetDirectoryName(DesktopLink));
        if (Directory.Exists(InstallDir)) Directory.Delete(InstallDir, true);
        // The blocking-file test leaves a plain file at the install path, which Directory.Exists
        // does not see.
        if (File.Exists(InstallDir)) File.Delete(InstallDir);
        if (File.Exists(DesktopLink)) File.Delete(DesktopLink);
        if (Directory.Exists(StartMenu)) Directory.Delete(StartMenu, true);
        // Passing false means no exception when the key is absent, as on a first run.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallRegKey, false);
    }

    [Fact]
    public void InstallWithoutShortcutsPutsFilesAndUninstallEntry() {
        List<string> boxes = Install(false);

        // Only the completion box appears, because Install unticks the launch box.
        Assert.Equal(new[] { "Installation Complete" }, boxes);
        Assert.True(File.Exists(Path.Combine(InstallDir, "PelsaLia.exe")));
        Assert.True(File.Exists(Path.Combine(InstallDir, "Uninstall.exe")));
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallRegKey)) {
            Assert.Equal(InstallDir, key.GetValue("InstallLocation"));
            Assert.Equal("\"" + Path.Combine(InstallDir, "Uninstall.exe") + "\" /uninstall", key.GetValue("UninstallString"));
        }
        Assert.False(File.Exists(DesktopLink));
        Assert.False(Directory.Exists(StartMenu));
    }

    [Fact]
    public void InstallWithShortcutsMakesDesktopAndStartMenuShortcuts() {
        Assert.Equal(new[] { "Installation Complete" }, Install(true));

        string appTarget = "TargetPath=" + Path.Combine(InstallDir, "PelsaLia.exe");
        Assert.Contains(appTarget, File.ReadAllLines(DesktopLink));
        string[] app = File.ReadAllLines(Path.Combine(StartMenu, "PelsaLia.lnk"));
        Assert.Contains(appTarget, app);
        // The app shortcut carries no arguments, and an unset Arguments still writes an empty
        // Arguments= line.
        Assert.Contains("Arguments=", app);
        string[] uninstall = File.ReadAllLines(Path.Combine(StartMenu, "Uninstall PelsaLia.lnk"));
        Assert.Contains("TargetPath=" + Path.Combine(InstallDir, "Uninstall.exe"), uninstall);
        Assert.Contains("Arguments=/uninstall", uninstall);
    }

    [Fact]
    public void InstallFailsWithoutUninstallEntryWhenAFileBlocksTheFolder() {
        Directory.CreateDirectory(Path.GetDirectoryName(InstallDir));
        File.WriteAllText(InstallDir, "");
        var form = new SetupForm();
        // PerformInstall is called directly, with no window or message loop, so its failure comes
        // back wrapped in a TargetInvocationException, which ThrowsAny accepts as a kind of
        // Exception.
        MethodInfo perform = typeof(SetupForm).GetMethod("PerformInstall", BindingFlags.NonPublic | BindingFlags.Instance);

        Assert.ThrowsAny<Exception>(() => perform.Invoke(form, new object[] { true, true }));
        // A failed install must leave no uninstall entry.
        Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallRegKey));
    }

    [Fact]
    public void UninstallAnsweredYesRemovesShortcutsEntryAndFolder() {
        Install(true);
        bool uninstallerKeptWhileBoxOpen = false;

        // The completion box is answered only after three seconds, while the uninstaller still runs.
        Assert.Equal(new[] { "Uninstall PelsaLia", "Uninstall Complete" }, Answering(DialogResult.Yes, Uninstall, caption => {
            if (caption != "Uninstall Complete") return;
            Thread.Sleep(3000);
            // This records whether Uninstall.exe still exists while the completion box is open.
            uninstallerKeptWhileBoxOpen = File.Exists(Path.Combine(InstallDir, "Uninstall.exe"));
        }));
        Assert.True(uninstallerKeptWhileBoxOpen);
        Assert.False(File.Exists(DesktopLink));
        Assert.False(Directory.Exists(StartMenu));
        Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallRegKey));
        // Removing the folder may finish after RunUninstall returns, so this polls up to 50 × 200
        // ms, 10 seconds, before asserting.
        for (int i = 0; i < 50 && Directory.Exists(InstallDir); i++) Thread.Sleep(200);
        Assert.False(Directory.Exists(InstallDir));
    }

    [Fact]
    public void UninstallAnsweredNoChangesNothing() {
        Install(true);

        Assert.Equal(new[] { "Uninstall PelsaLia" }, Answering(DialogResult.No, Uninstall));
        Assert.True(File.Exists(DesktopLink));
        Assert.True(Directory.Exists(StartMenu));
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(UninstallRegKey));
        // The wait gives any delayed removal time to happen, so a late deletion of Uninstall.exe
        // after a No would be caught.
        Thread.Sleep(3000);
        Assert.True(File.Exists(Path.Combine(InstallDir, "Uninstall.exe")));
    }

    private static void Uninstall() {
        // RunUninstall is private and static and takes no arguments, so it is invoked with no
        // target and no parameters.
        typeof(SetupForm).GetMethod("RunUninstall", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
    }

    // Opens the setup window and clicks Install with the launch box unticked.
    private static List<string> Install(bool shortcuts) {
        var form = new SetupForm();
        Field<CheckBox>(form, "chkDesktop").Checked = shortcuts;
        Field<CheckBox>(form, "chkStartMenu").Checked = shortcuts;
        Field<CheckBox>(form, "chkLaunch").Checked = false;
        // The click waits for Shown so that it happens inside the message loop that
        // Application.Run starts, where the timer can tick.
        form.Shown += (s, e) => Field<Button>(form, "btnInstall").PerformClick();
        // OK answers the completion box, which then lets the install finish.
        return Answering(DialogResult.OK, () => Application.Run(form));
    }

    // Answers each message box that run shows with answer, and returns the boxes' captions. A
    // window still open once a box is answered and gone (a failed install) is closed. Before each
    // answer, beforeAnswer (if any) is given the box's caption.
    private static List<string> Answering(DialogResult answer, Action run, Action<string> beforeAnswer = null) {
        var captions = new List<string>();
        // A Windows Forms timer ticks on this thread inside any message loop run enters, including
        // a message box's own modal loop. Disposing it stops it once run returns.
        using (var timer = new Timer { Interval = 100 }) {
            timer.Tick += (s, e) => {
                List<Form> open = Application.OpenForms.Cast<Form>().ToList();
                // Once a box has been seen and none is open, closing the remaining forms lets
                // Application.Run return. Without this, a window left open after a failed install
                // would block the test.
                if (captions.Count > 0 && !open.Any(f => f.Modal)) open.ForEach(f => f.Close());
                foreach (Form box in open.Where(f => f.Modal)) {
                    captions.Add(box.Text);
                    beforeAnswer?.Invoke(box.Text);
                    // Setting DialogResult on a modal form ends its modal loop, so the box closes
                    // with this answer.
                    box.DialogResult = answer;
                }
            };
            timer.Start();
            run();
        }
        return captions;
    }

    private static T Field<T>(SetupForm form, string name) {
        // This reads a private instance field of the form by name and casts it to the expected
        // control type.
        return (T)typeof(SetupForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }
}
