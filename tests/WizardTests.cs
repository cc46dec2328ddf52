/*
 * GUI tests that drive the wizard through the SetupTest helpers. Wizard starts it, and WaitFor and
 * WaitForDialog wait for a view or modal form. Find locates a control by its designer name, and Ui
 * runs a lambda against the UI and returns its value. Each test walks one path through the views
 * and then checks the installation on disk and in the registry.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ELVALIX.DBS.Setup.Properties;
using ELVALIX.DBS.Setup.Tasks;
using ELVALIX.DBS.Setup.Views;
using Xunit;

namespace ELVALIX.DBS.Setup.Tests
{
    public class WizardTests : SetupTest
    {
        [Fact]
        public void InstallShowsTheServedVersionAndEndsWithStart()
        {
            Serve(Input("1.2.3", "a.txt", "alpha"));
            Wizard();

            var install = WaitFor<InstallView>();
            Assert.Equal("Installation DBS", Title);
            // The greeting shows the version read from the served package.
            Assert.Equal(string.Format(Resources.InstallView_Greeting, "DBS", "1.2.3"), Ui(() => Find<Label>(install, "greetingLabel").Text));
            Click(install, "installButton");

            var completed = WaitFor<TaskCompletedView>();
            // A successful install offers Start on the final view.
            Assert.Equal(Resources.TaskCompletedView_Command_Start, Ui(() => Find<Button>(completed, "commandButton").Text));
            Assert.Equal(string.Format(Resources.InstallTask_Completed, "DBS", "1.2.3"), Ui(() => Find<Label>(completed, "messageLabel").Text));
            Assert.True(Utils.IsApplicationInstalled());
            Assert.True(File.Exists(Path.Combine(Utils.Directories.Desktop, "DBS.lnk")));
        }

        [Fact]
        public void AdvancedInstallGoesIntoTheChosenFolder()
        {
            Serve(Input("1.2.3", "a.txt", "alpha"));
            var folder = Path.Combine(Work, "chosen");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "other.txt"), "");
            Wizard();
            Click(WaitFor<InstallView>(), "advancedButton");

            var advanced = WaitFor<AdvancedInstallView>();
            // The custom folder box stays disabled until its radio button is checked, which also
            // enables Browse and the warning.
            Assert.False(Ui(() => Find<TextBox>(advanced, "customDirectoryTextbox").Enabled));
            Ui(() => Find<RadioButton>(advanced, "customDirectoryRadionButton").Checked = true);
            Assert.True(Ui(() => Find<TextBox>(advanced, "customDirectoryTextbox").Enabled && Find<Button>(advanced, "browseButton").Enabled && Find<Label>(advanced, "warningLabel").Enabled));

            // A folder that isn't empty asks first; No stays on the view.
            Ui(() => Find<TextBox>(advanced, "customDirectoryTextbox").Text = folder);
            Click(advanced, "installButton");
            var question = WaitForDialog();
            // Answering No keeps the very same view instance on screen.
            Ui(() => question.DialogResult = DialogResult.No);
            Assert.Same(advanced, WaitFor<AdvancedInstallView>());

            Click(advanced, "backButton");
            Click(WaitFor<InstallView>(), "advancedButton");
            advanced = WaitFor<AdvancedInstallView>();
            Ui(() => Find<RadioButton>(advanced, "customDirectoryRadionButton").Checked = true);
            // A subfolder that does not exist yet; this time no question is waited for before the
            // install runs.
            Ui(() => Find<TextBox>(advanced, "customDirectoryTextbox").Text = Path.Combine(folder, "DBS"));
            Ui(() => Find<CheckBox>(advanced, "createDesktopShortcutCheckbox").Checked = false);
            Click(advanced, "installButton");

            WaitFor<TaskCompletedView>();
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(folder, "DBS", "a.txt")));
            // The registered folder is the slashified form of the chosen path.
            Assert.Equal(Utils.IO.Slashify(Path.Combine(folder, "DBS")), Utils.Directories.GetInstallationDirectory());
            Assert.False(File.Exists(Path.Combine(Utils.Directories.Desktop, "DBS.lnk")));
        }

        [Fact]
        public void TheLicenceOpensFromTheLinkAndCloses()
        {
            Serve(Input("1.2.3"));
            Wizard();
            var install = WaitFor<InstallView>();
            var link = Ui(() => Find<LinkLabel>(install, "licenseLinkLabel"));

            // OnLinkClicked is protected, so it is called through reflection, and BeginInvoke
            // queues it so the Ui call returns before ShowDialog blocks in its modal loop.
            Ui(() => link.BeginInvoke((Action)(() => typeof(LinkLabel)
                .GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) }))));

            var licence = WaitForDialog();
            Assert.IsType<LicenseAgreementForm>(licence);
            // Ui takes a function with a result, hence the 0.
            Ui(() => { Find<Button>(licence, "closeButton").PerformClick(); return 0; });
            // The modal loop hides the form once it sees the DialogResult, after the click returns.
            Assert.Same(licence, Poll(() => licence.Visible ? null : licence));
        }

        [Fact]
        public void UninstallAsksWithTheFolderAndRemoves()
        {
            Serve(Input("1.2.3", "a.txt", "alpha"));
            Start("-install");
            Run(new InstallTask(Utils.Directories.DefaultInstallDirectory, createDesktopShortcut: true));
            var installation = Utils.Directories.GetInstallationDirectory();
            Wizard("uninstall");

            // The uninstall question must contain the installation folder.
            var question = WaitForDialog();
            // Mono's message box keeps its text in a field of its own.
            Assert.Contains(question.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance),
                            x => x.FieldType == typeof(string) && ((string)x.GetValue(question) ?? "").Contains(installation));
            Ui(() => question.DialogResult = DialogResult.Yes);

            var completed = WaitFor<TaskCompletedView>();
            Assert.Equal(string.Format(Resources.UninstallTask_Completed, "DBS"), Ui(() => Find<Label>(completed, "messageLabel").Text));
            // The uninstall's final view has no command button.
            Assert.False(Ui(() => Find<Button>(completed, "commandButton").Visible));
            Assert.False(Directory.Exists(installation));
            Assert.Null(Utils.Directories.GetInstallationDirectory());
        }

        [Fact]
        public void AnUnreachableServerEndsWithTheLog()
        {
            // No package is served here, so initialization fails and the final view offers the
            // log.
            Wizard();

            var failed = WaitFor<TaskCompletedView>();
            Assert.Equal(string.Format(Resources.InitializeTask_TaskFailed_UnableToStart, "DBS"), Ui(() => Find<Label>(failed, "messageLabel").Text));
            Assert.Equal(Resources.TaskCompletedView_Command_ShowLog, Ui(() => Find<Button>(failed, "commandButton").Text));
        }

        [Fact]
        public void CancelDuringADownloadFailsWithoutRegistering()
        {
            // A 1 MiB file keeps the download busy; the gate is reset before Install and set only
            // after Cancel, so the click lands while the served transfer is held.
            Serve(Input("1.2.3", "a.txt", new string('x', 1 << 20)));
            Wizard();
            var install = WaitFor<InstallView>();
            Server.Gate.Reset();
            Click(install, "installButton");

            var progress = WaitFor<ProgressView>();
            // Polls up to 600 times at 50 ms, about 30 seconds, for the progress reports to enable
            // Cancel.
            for (var i = 0; i < 600 && !Ui(() => Find<Button>(progress, "cancelButton").Enabled); ++i)
            {
                System.Threading.Thread.Sleep(50);
            }
            Click(progress, "cancelButton");
            Server.Gate.Set();

            var failed = WaitFor<TaskCompletedView>();
            // A cancelled install ends as a failure and registers no installation.
            Assert.Equal(string.Format(Resources.InstallTask_Failure, "DBS"), Ui(() => Find<Label>(failed, "messageLabel").Text));
            Assert.Null(Utils.Directories.GetInstallationDirectory());
        }
    }
}
