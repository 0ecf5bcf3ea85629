/*
 * Runs LicenseForm, shown for real, against the LicenseServer.exe process and reads and drives its
 * private controls through reflection. xUnit builds one StandInServer per test class and a new
 * LicenseFormTests, and so a new form, for every test. The server's accounts therefore live across
 * tests, which is why each test uses its own username. A test fills the text boxes, clicks a
 * button, then pumps the message loop until the status label changes. It watches the server's
 * printed lines to tell whether a request was sent. Tests change process-wide variables
 * (INPUTENHANCER_SERVER_URL, PATH), so parallel runs are turned off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using InputEnhancer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the licence server stand-in on a free localhost port and records the lines it prints.
/// </summary>
public class StandInServer : IDisposable
{
    /// <summary>
    /// Has no trailing slash: the constructor appends "/" for the listener prefix, and
    /// NoServerSaysSo builds its own URL in the same form.
    /// </summary>
    public readonly string Url = "http://localhost:" + LicenseManagerTests.FreePort();
    /// <summary>
    /// The server's banner comes first, then one "METHOD path status" line per request. Output
    /// arrives on another thread, so every read or write takes a lock on this list.
    /// </summary>
    public readonly List<string> Lines = new List<string>();
    private readonly Process process;

    public StandInServer()
    {
        // The prefix is passed as args[0], and LicenseServer.exe is looked up in the test's base
        // directory.
        process = Process.Start(new ProcessStartInfo("mono", "LicenseServer.exe " + Url + "/")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
        });
        // e.Data is null once the output stream ends, and that call is ignored.
        process.OutputDataReceived += (s, e) => { lock (Lines) if (e.Data != null) Lines.Add(e.Data); };
        process.BeginOutputReadLine();
        // The banner is printed only after listener.Start(), so seeing any line means requests can
        // be sent. Startup gets up to 20 s.
        Assert.True(SpinWait.SpinUntil(() => { lock (Lines) return Lines.Count > 0; }, 20000), "the stand-in did not start");
    }

    /// <summary>
    /// Includes the banner, so only the difference between two readings counts requests.
    /// </summary>
    public int Count { get { lock (Lines) return Lines.Count; } }

    public void Dispose()
    {
        process.Kill();
    }
}

public class LicenseFormTests : IClassFixture<StandInServer>, IDisposable
{
    private readonly StandInServer server;
    private LicenseForm form;

    public LicenseFormTests(StandInServer server)
    {
        this.server = server;
        // Set again for every test because NoServerSaysSo points it elsewhere. The form reads it
        // when it sends a request, not only when it is built.
        Environment.SetEnvironmentVariable("INPUTENHANCER_SERVER_URL", server.Url);
        form = new LicenseForm();
        form.Show();
    }

    public void Dispose()
    {
        form.Close();
    }

    /// <summary>Closes the dialog and opens a new one, as at the program's next start.</summary>
    private void Reopen(string notice)
    {
        form.Close();
        form = new LicenseForm(notice);
        form.Show();
    }

    /// <summary>
    /// Looks up private instance fields by name, so renaming a control in LicenseForm breaks these
    /// tests with a null reference here.
    /// </summary>
    private T Field<T>(string name)
    {
        return (T)typeof(LicenseForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    private string Status { get { return Field<Label>("lblStatus").Text; } }

    /// <summary>
    /// Runs Application.DoEvents every 20 ms so that timer ticks and replies handled on the UI
    /// thread can run. The last check comes after the time limit, so a condition that turns true at
    /// that point still passes.
    /// </summary>
    private static bool Pump(Func<bool> done, int ms = 15000)
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (!done() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(20); }
        return done();
    }

    /// <summary>Clicks the button and waits for the reply to replace the "working" status.</summary>
    private string Click(string button)
    {
        // The status read right after the click is taken as the "working" text, and the wait lasts
        // until the label shows anything else, up to 15 s.
        Field<Button>(button).PerformClick();
        string working = Status;
        Assert.True(Pump(() => Status != working), "no reply to " + button);
        return Status;
    }

    /// <summary>
    /// Email stays empty for login, which does not ask for it.
    /// </summary>
    private string Submit(string button, string user, string pass, string email = "")
    {
        Field<TextBox>("txtUsername").Text = user;
        Field<TextBox>("txtPassword").Text = pass;
        Field<TextBox>("txtEmail").Text = email;
        return Click(button);
    }

    [Fact]
    public void OpensWithTheShortIdOrTheCallersNotice()
    {
        // Some label must end with the short machine ID.
        Assert.Contains(form.Controls.OfType<Label>(), l => l.Text.EndsWith(LicenseManager.GetShortHwid()));
        Assert.StartsWith("Entre com sua conta", Status);
        Reopen("Sessão expirada.");
        Assert.Equal("Sessão expirada.", Status);
        // A notice passed to the constructor replaces the sign-in prompt and is shown in the
        // colour 255,130,130.
        Assert.Equal(Color.FromArgb(255, 130, 130), Field<Label>("lblStatus").ForeColor);
    }

    [Fact]
    public void CreatingAnAccountAwaitsPaymentAndATakenNameShowsTheServersError()
    {
        // The title shows 'carla' for "Carla", and the second registration as "carla" hits the
        // server's 409. Since the server keys accounts by the name exactly as sent, the form must
        // lowercase it first.
        Assert.StartsWith("⏳ Conta vinculada", Submit("btnRegister", "Carla", "1234", "carla@mail.com"));
        Assert.True(Field<Panel>("cardCheckout").Enabled);
        Assert.Equal("Conta 'carla' aguardando pagamento na Cakto", Field<Label>("lblCheckoutTitle").Text);
        // The server's error text is shown unchanged.
        Assert.Equal("Este usuário já existe. Escolha outro ou entre na conta.", Submit("btnRegister", "carla", "1234", "carla@mail.com"));
    }

    [Fact]
    public void LoggingInShowsTheServersErrorOrAwaitsPayment()
    {
        Submit("btnRegister", "duda", "1234", "duda@mail.com");
        Reopen(null);
        // A wrong password (4321 against 1234) gets the server's 401 text, and the checkout card
        // stays disabled on a reopened form.
        Assert.Equal("Usuário ou senha incorretos.", Submit("btnLogin", "duda", "4321"));
        Assert.False(Field<Panel>("cardCheckout").Enabled);
        Assert.StartsWith("⏳ Conta vinculada", Submit("btnLogin", "duda", "1234"));
        Assert.True(Field<Panel>("cardCheckout").Enabled);
    }

    [Fact]
    public void InvalidInputIsRefusedBeforeAnythingIsSent()
    {
        // Validation runs in order: username of at least 3 characters ("ab" fails), then password
        // of at least 4 ("123" fails), then, on register only, the e-mail ("abc.mail.com" has no
        // @).
        int sent = server.Count;
        Field<TextBox>("txtUsername").Text = "ab";
        Field<TextBox>("txtPassword").Text = "1234";
        Field<Button>("btnLogin").PerformClick();
        Assert.Equal("Digite um usuário com pelo menos 3 caracteres.", Status);
        Field<TextBox>("txtUsername").Text = "abc";
        Field<TextBox>("txtPassword").Text = "123";
        Field<Button>("btnLogin").PerformClick();
        Assert.Equal("Digite uma senha com pelo menos 4 caracteres.", Status);
        Field<TextBox>("txtPassword").Text = "1234";
        Field<TextBox>("txtEmail").Text = "abc.mail.com";
        Field<Button>("btnRegister").PerformClick();
        Assert.Equal("Informe um e-mail válido que usará no checkout da Cakto.", Status);
        // Gives any request that did slip out time to show up in the server's output before the
        // count is compared.
        Thread.Sleep(500);
        Assert.Equal(sent, server.Count);
    }

    [Fact]
    public void NoServerSaysSo()
    {
        // Nothing listens on this port, so the request fails and the message quotes the URL that
        // was tried.
        string nowhere = "http://localhost:" + LicenseManagerTests.FreePort();
        Environment.SetEnvironmentVariable("INPUTENHANCER_SERVER_URL", nowhere);
        Assert.Equal("Sem conexão com o servidor (" + nowhere + ").", Submit("btnLogin", "eva", "1234"));
    }

    [Fact]
    public void CheckoutHandsTheHttpsUrlToTheShellAndStartsPolling()
    {
        // Mono looks the URL up as a program on PATH: a script there records that it was opened.
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // Path.Combine keeps "https:" as a directory name, so dir/https:/checkout.invalid/pay/fabi
        // matches the checkout URL the server returns for "fabi".
        string opener = Path.Combine(dir, "https:", "checkout.invalid", "pay", "fabi");
        Directory.CreateDirectory(Path.GetDirectoryName(opener));
        // The script writes its own invocation path ($0) to dir/opened.
        File.WriteAllText(opener, "#!/bin/sh\necho \"$0\" > " + dir + "/opened\n");
        Process.Start("chmod", "+x " + opener).WaitForExit();
        Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));

        Submit("btnRegister", "fabi", "1234", "fabi@mail.com");
        // Registration already starts polling. Stopping it here shows that the checkout click
        // turns the timer on again by itself.
        Field<System.Windows.Forms.Timer>("pollTimer").Stop();
        Assert.StartsWith("Checkout aberto.", Click("btnOpenCheckout"));
        Assert.True(Field<System.Windows.Forms.Timer>("pollTimer").Enabled);
        // The script runs in a separate process, so the file may appear only after the click
        // returns.
        Assert.True(Pump(() => File.Exists(dir + "/opened")));
        Assert.EndsWith("https://checkout.invalid/pay/fabi", File.ReadAllText(dir + "/opened").Trim());
    }

    [Fact]
    public void CopyIdPutsTheFullIdOnTheClipboard()
    {
        // The copy button is found by the end of its text.
        form.Controls.OfType<Button>().Single(b => b.Text.EndsWith("Copiar ID")).PerformClick();
        // The clipboard gets the full hardware ID, not the short form shown on the label.
        Assert.Equal(LicenseManager.GetHardwareId(), Clipboard.GetText());
        Assert.Equal("ID desta máquina copiado para a área de transferência.", Status);
    }

    [Fact]
    public void PollingAsksForThePendingAccountAndStaysOpenWhileUnpaid()
    {
        Submit("btnRegister", "gabi", "1234", "gabi@mail.com");
        int before = server.Count;
        // Only lines printed after registration count. The server answers a known account with a
        // matching hwid with 200 and "pending", so the poll timer must send verify within 10 s.
        Assert.True(Pump(() => { lock (server.Lines) return server.Lines.Skip(before).Contains("POST /api/auth/verify 200"); }, 10000));
        Assert.True(form.Visible);
        // A pending reply neither closes the form nor sets a result.
        Assert.Equal(DialogResult.None, form.DialogResult);
    }
}
