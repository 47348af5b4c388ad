using System.Windows.Forms;
using PelreRio;
using Xunit;

namespace AiTechnicianClient.Tests;

[Collection("harness")]
public class DialogTests(Harness h)
{
    const string Nets = "Office-WiFi|strong\nGuest|weak";

    // Waits for the dialog the program shows, then does to it what the customer would.
    T OnDialog<T>(Func<Form, bool> which, Func<Form, T> act)
    {
        Form? dialog = null;
        Harness.Until(() => (dialog = h.OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && which(f)))) != null);
        return h.OnUi(() => act(dialog!));
    }

    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
    static Button Button(Form f, string text) => All(f).OfType<Button>().First(b => b.Text == text);
    static TextBox[] Passwords(Form f) => All(f).OfType<TextBox>().Where(t => t.UseSystemPasswordChar || t.PasswordChar != '\0' || t.Top > 300).OrderBy(t => t.Top).ToArray();

    [Fact]
    public async Task WifiGivesTheNetworkAndThePasswordTypedTwice()
    {
        var answer = h.Command("wifi", "nets", Nets);
        bool offWhileDifferent = OnDialog(f => f is WifiPick, f =>
        {
            var boxes = Passwords(f);
            boxes[0].Text = "pw-one"; boxes[1].Text = "pw-two";
            bool enabled = Button(f, "Connect this printer").Enabled;
            boxes[1].Text = "pw-one";
            Button(f, "Connect this printer").PerformClick();
            return enabled;
        });
        Assert.False(offWhileDifferent);
        Assert.Equal("{\"Ssid\":\"Office-WiFi\",\"Password\":\"pw-one\",\"Saved\":false}", await answer);
    }

    [Fact]
    public async Task TheSavedPasswordFillsBothBoxesAndIsSentAsSaved()
    {
        var answer = h.Command("wifi", "nets", Nets, "pc", "Office-WiFi");
        OnDialog(f => f is WifiPick, f => { Button(f, "Show saved password").PerformClick(); return 0; });
        OnDialog(f => f is WifiPick && Passwords(f)[1].Text.Length > 0, f => { Button(f, "Connect this printer").PerformClick(); return 0; });
        Assert.Equal("{\"Ssid\":\"Office-WiFi\",\"Password\":\"correct horse battery\",\"Saved\":true}", await answer);
    }

    [Fact]
    public async Task NoSavedKeySaysSoAndStopClosesTheDialogAsCancelled()
    {
        var answer = h.Command("wifi", "nets", "Guest|open", "pc", "Guest");
        OnDialog(f => f is WifiPick, f => { Button(f, "Show saved password").PerformClick(); return 0; });
        OnDialog(f => f is WifiPick && All(f).OfType<Label>().Any(l => l.Text == "Windows did not give the saved password for Guest. Type it."), f => 0);
        AiTools.Stop();
        Assert.Equal("cancelled: the customer closed the Wi-Fi dialog", await answer);
    }

    [Fact]
    public async Task OpenScreenSharesOnlyWhenTheCustomerSaysYes()
    {
        var form = h.OpenClient(Path.Combine(ClientProgram.Root, "run"));
        string code = Harness.Session(form)!.Code!;
        try
        {
            using var tech = await Harness.Join(code);
            Task<string> Ask(DialogResult reply)
            {
                var asked = tech.Command("open_screen", new Dictionary<string, string>(), 30000);
                OnDialog(f => f.Text == Brand.Title && f is not ClientForm, f => { f.DialogResult = reply; return 0; });
                return asked;
            }
            var no = await Assert.ThrowsAsync<InvalidOperationException>(() => Ask(DialogResult.No));
            Assert.Equal("the customer did not allow screen sharing", no.Message);
            await Assert.ThrowsAsync<InvalidOperationException>(() => RemoteSession.Watch(code, null, Harness.Passcode, null));

            string id = await Ask(DialogResult.Yes);
            Assert.Matches("^[0-9]{9}$", id);
            Assert.Equal((id, Environment.MachineName), await RemoteSession.Watch(code, null, Harness.Passcode, null));

            File.Move(@"RustDesk\rustdesk.exe", "rustdesk.away");
            try
            {
                var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => Ask(DialogResult.Yes));
                Assert.StartsWith("RustDesk is not installed on this PC", missing.Message);
            }
            finally { File.Move("rustdesk.away", @"RustDesk\rustdesk.exe"); }
        }
        finally { h.OnUi(() => { form.Dispose(); return 0; }); }
    }
}
