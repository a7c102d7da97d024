using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DeskSetup.Tests
{
    public class StartTests
    {
        [Fact]
        public void ProgramOpensTheInstallerWindow()
        {
            SetupForm shown = null;
            bool visible = false, hasInstall = false;
            int ticked = 0;
            string folder = null, title = null;
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                shown = Application.OpenForms.OfType<SetupForm>().FirstOrDefault();
                if (shown == null) return;
                timer.Stop();
                visible = shown.Visible;
                title = shown.Text;
                hasInstall = shown.Controls.OfType<Button>().Any(b => b.Text == "Instalovat" && b.Enabled);
                ticked = shown.Controls.OfType<CheckBox>().Count(c => c.Checked);
                folder = shown.Controls.OfType<TextBox>().Single().Text;
                shown.Close();
            };
            timer.Start();

            typeof(SetupForm).Assembly.EntryPoint.Invoke(null, null);

            Assert.NotNull(shown);
            Assert.True(visible);
            Assert.Equal("Instalace DeskTorsaVex", title);
            Assert.True(hasInstall);
            Assert.Equal(3, ticked);
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TorsaVex.cz", "DeskApp"), folder);
        }
    }
}
