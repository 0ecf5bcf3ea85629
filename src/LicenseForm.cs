/*
 * Shows a dialog that logs in or registers an account tied to this machine's hardware ID, then
 * waits for payment to activate it. Each button validates input on the UI thread and sends a JSON
 * POST from a thread-pool worker. The reply comes back through BeginInvoke so controls are only
 * touched on the UI thread. A 200 reply whose status is "active" closes the form with
 * DialogResult.OK, but only if its signature verifies against the user and hardware ID; the
 * session is saved first. Any other 200 reply stores pendingUsername, enables the checkout card
 * and starts a 3-second timer that asks the server until the account turns active.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace InputEnhancer
{
    public class LicenseForm : Form
    {
        private TextBox txtUsername, txtPassword, txtEmail;
        private Button btnLogin, btnRegister;
        private Panel cardCheckout;
        private Label lblCheckoutTitle;
        private Button btnOpenCheckout;
        private Label lblCheckoutInfo, lblStatus;
        /// <summary>
        /// Fires on the UI thread every 3000 ms once a login or register reply leaves the account
        /// inactive, or once the checkout opens; it is stopped and disposed when the form closes.
        /// </summary>
        private System.Windows.Forms.Timer pollTimer;

        /// <summary>
        /// Null until a 200 login or register reply has a status other than "active"; both the
        /// checkout button and the polling tick do nothing without it.
        /// </summary>
        private string pendingUsername;
        /// <summary>
        /// Set by a tick before its request is queued and cleared in the worker's finally block. A
        /// request can outlast the timer interval, so ticks that arrive meanwhile return at once
        /// instead of stacking requests.
        /// </summary>
        private bool isPollingBusy = false;

        /// <summary>
        /// A non-empty initialNotice replaces the default prompt in the status label and is shown
        /// in red instead of grey.
        /// </summary>
        public LicenseForm(string initialNotice = null)
        {
            this.Text = "IxroTor — Conta & Trava de Hardware (1 PC)";
            this.ClientSize = new Size(490, 588);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(20, 20, 28);
            this.ForeColor = Color.FromArgb(235, 235, 245);
            this.Font = new Font("Segoe UI", 9f);

            Panel headerPanel = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Color.FromArgb(26, 26, 38) };
            Label lblTitle = new Label
            {
                Text = "🔐 IxroTor — Login & Conta Exclusiva",
                Font = new Font("Segoe UI", 12.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(120, 220, 255),
                Location = new Point(16, 10),
                AutoSize = true
            };
            Label lblSub = new Label
            {
                Text = "Sua conta fica vinculada ao Hardware ID deste PC (intransferível)",
                Font = new Font("Segoe UI", 8.2f),
                ForeColor = Color.FromArgb(155, 160, 185),
                Location = new Point(18, 34),
                AutoSize = true
            };
            headerPanel.Controls.Add(lblTitle);
            headerPanel.Controls.Add(lblSub);
            this.Controls.Add(headerPanel);

            Label lblHwidBox = new Label
            {
                Text = "ID desta Máquina (HWID):  " + LicenseManager.GetShortHwid(),
                Font = new Font("Consolas", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(255, 215, 110),
                Location = new Point(18, 68),
                AutoSize = true
            };
            this.Controls.Add(lblHwidBox);

            Button btnCopyHwid = new Button
            {
                Text = "📋 Copiar ID",
                Location = new Point(378, 64),
                Size = new Size(94, 24),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(38, 42, 60),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnCopyHwid.FlatAppearance.BorderSize = 0;
            btnCopyHwid.Click += (s, e) =>
            {
                // Copies the full hardware ID, not the short form shown on the label. Clipboard
                // errors are swallowed and the status message is set either way.
                try { Clipboard.SetText(LicenseManager.GetHardwareId()); } catch { }
                SetStatus("ID desta máquina copiado para a área de transferência.", Color.FromArgb(120, 230, 160));
            };
            this.Controls.Add(btnCopyHwid);

            Panel authPanel = new Panel { Location = new Point(16, 98), Size = new Size(458, 158), BackColor = Color.FromArgb(30, 30, 42) };
            this.Controls.Add(authPanel);

            Label lblUser = new Label { Text = "Usuário:", Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Color.White, Location = new Point(14, 10), AutoSize = true };
            authPanel.Controls.Add(lblUser);
            txtUsername = new TextBox
            {
                Location = new Point(14, 30),
                Size = new Size(206, 25),
                BackColor = Color.FromArgb(18, 18, 26),
                ForeColor = Color.FromArgb(120, 245, 175),
                Font = new Font("Consolas", 10f, FontStyle.Bold),
                BorderStyle = BorderStyle.FixedSingle
            };
            authPanel.Controls.Add(txtUsername);

            Label lblPass = new Label { Text = "Senha:", Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Color.White, Location = new Point(236, 10), AutoSize = true };
            authPanel.Controls.Add(lblPass);
            txtPassword = new TextBox
            {
                Location = new Point(236, 30),
                Size = new Size(208, 25),
                BackColor = Color.FromArgb(18, 18, 26),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10f),
                BorderStyle = BorderStyle.FixedSingle,
                PasswordChar = '●'
            };
            authPanel.Controls.Add(txtPassword);

            btnLogin = new Button
            {
                Text = "🔓 ENTRAR NA CONTA",
                Location = new Point(14, 116),
                Size = new Size(206, 34),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(40, 165, 95),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnLogin.FlatAppearance.BorderSize = 0;
            btnLogin.Click += (s, e) => SubmitAuth(false);
            authPanel.Controls.Add(btnLogin);

            btnRegister = new Button
            {
                Text = "➕ CRIAR NOVA CONTA",
                Location = new Point(236, 116),
                Size = new Size(208, 34),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(55, 105, 210),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnRegister.FlatAppearance.BorderSize = 0;
            btnRegister.Click += (s, e) => SubmitAuth(true);
            authPanel.Controls.Add(btnRegister);

            Label lblEmail = new Label
            {
                Text = "E-mail da compra (obrigatório ao criar conta):",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(14, 62),
                AutoSize = true
            };
            authPanel.Controls.Add(lblEmail);
            txtEmail = new TextBox
            {
                Location = new Point(14, 82),
                Size = new Size(430, 25),
                BackColor = Color.FromArgb(18, 18, 26),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10f),
                BorderStyle = BorderStyle.FixedSingle
            };
            authPanel.Controls.Add(txtEmail);

            // Starts disabled, so its checkout button can't be clicked until an inactive account
            // has been confirmed and pendingUsername is set.
            cardCheckout = new Panel { Location = new Point(16, 266), Size = new Size(458, 132), BackColor = Color.FromArgb(30, 30, 42), Enabled = false };
            this.Controls.Add(cardCheckout);

            lblCheckoutTitle = new Label
            {
                Text = "💳 Liberação de acesso pelo checkout da Cakto",
                Font = new Font("Segoe UI", 8.4f, FontStyle.Bold),
                ForeColor = Color.FromArgb(100, 240, 185),
                Location = new Point(12, 10),
                AutoSize = true
            };
            cardCheckout.Controls.Add(lblCheckoutTitle);

            btnOpenCheckout = new Button
            {
                Text = "ABRIR CHECKOUT DA CAKTO",
                Location = new Point(12, 34),
                Size = new Size(434, 34),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(55, 115, 225),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnOpenCheckout.FlatAppearance.BorderSize = 0;
            btnOpenCheckout.Click += (s, e) => OpenCaktoCheckout();
            cardCheckout.Controls.Add(btnOpenCheckout);

            lblCheckoutInfo = new Label
            {
                Text = "Use no checkout o mesmo e-mail informado no cadastro. Após a confirmação, o acesso será liberado automaticamente.",
                Location = new Point(12, 76),
                Size = new Size(434, 42),
                ForeColor = Color.FromArgb(200, 210, 230),
                Font = new Font("Segoe UI", 8.2f),
                TextAlign = ContentAlignment.MiddleCenter
            };
            cardCheckout.Controls.Add(lblCheckoutInfo);

            lblStatus = new Label
            {
                Text = string.IsNullOrEmpty(initialNotice) ? "Entre com sua conta ou clique em 'CRIAR NOVA CONTA' para vincular este PC." : initialNotice,
                ForeColor = string.IsNullOrEmpty(initialNotice) ? Color.FromArgb(170, 180, 205) : Color.FromArgb(255, 130, 130),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Location = new Point(16, 412),
                Size = new Size(458, 48),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(lblStatus);

            // Enter in any field triggers login, never registration.
            this.AcceptButton = btnLogin;

            pollTimer = new System.Windows.Forms.Timer();
            pollTimer.Interval = 3000;
            pollTimer.Tick += (s, e) => PollAccountStatus();

            // Stops the timer before disposal so no further ticks start polls once the form is
            // closing.
            this.FormClosing += (s, e) =>
            {
                if (pollTimer != null)
                {
                    pollTimer.Stop();
                    pollTimer.Dispose();
                }
            };
        }

        /// <summary>
        /// Can be called from a worker thread; it then re-posts itself to the UI thread and
        /// returns. The BeginInvoke failure is ignored, so a status sent after the form's handle is
        /// gone is dropped.
        /// </summary>
        private void SetStatus(string msg, Color color)
        {
            if (this.InvokeRequired)
            {
                try { this.BeginInvoke(new Action(() => SetStatus(msg, color))); } catch { }
                return;
            }
            lblStatus.Text = msg;
            lblStatus.ForeColor = color;
        }

        /// <summary>
        /// Handles both buttons. isRegister selects the endpoint, adds the email to the body and
        /// turns on the email check.
        /// </summary>
        private void SubmitAuth(bool isRegister)
        {
            // The username is trimmed and lowercased and the email is trimmed and lowercased
            // invariantly; the password is used exactly as typed, spaces included.
            string user = txtUsername.Text.Trim().ToLower();
            string pass = txtPassword.Text;
            string email = txtEmail.Text.Trim().ToLowerInvariant();

            // Length checks apply after trimming: "  Ab " becomes "ab", length 2, and is rejected.
            if (user.Length < 3) { SetStatus("Digite um usuário com pelo menos 3 caracteres.", Color.FromArgb(255, 190, 90)); return; }
            if (pass.Length < 4) { SetStatus("Digite uma senha com pelo menos 4 caracteres.", Color.FromArgb(255, 190, 90)); return; }
            if (isRegister && (email.Length < 6 || !email.Contains("@") || !email.Contains("."))) { SetStatus("Informe um e-mail válido que usará no checkout da Cakto.", Color.FromArgb(255, 190, 90)); return; }

            // Both buttons stay disabled until the reply is handled, so a second click can't send
            // a parallel request; they are re-enabled first thing in the UI callback on every
            // outcome.
            btnLogin.Enabled = false;
            btnRegister.Enabled = false;
            SetStatus(isRegister ? "Criando conta e vinculando ao HWID..." : "Verificando conta e Hardware ID...", Color.FromArgb(120, 210, 255));

            ThreadPool.QueueUserWorkItem(state =>
            {
                int code;
                string hwid = LicenseManager.GetHardwareId();
                // Doubled braces in the format string emit literal JSON braces. Each value goes
                // through EscapeJson so quotes in the input don't end the JSON string early.
                string jsonBody = isRegister
                    ? string.Format("{{\"username\":\"{0}\",\"password\":\"{1}\",\"email\":\"{2}\",\"hwid\":\"{3}\"}}",
                        LicenseManager.EscapeJson(user), LicenseManager.EscapeJson(pass), LicenseManager.EscapeJson(email), LicenseManager.EscapeJson(hwid))
                    : string.Format("{{\"username\":\"{0}\",\"password\":\"{1}\",\"hwid\":\"{2}\"}}",
                        LicenseManager.EscapeJson(user), LicenseManager.EscapeJson(pass), LicenseManager.EscapeJson(hwid));

                string endpoint = isRegister ? "/api/auth/register" : "/api/auth/login";
                // Runs on the worker thread, so any wait for the server does not freeze the form;
                // the HTTP status comes back in code.
                string resp = LicenseManager.HttpRequest("POST", LicenseManager.GetServerUrl() + endpoint, jsonBody, 8000, out code);

                try
                {
                    // BeginInvoke throws if the form was closed while the request was running; the
                    // outer catch then drops the result.
                    this.BeginInvoke(new Action(() =>
                    {
                        btnLogin.Enabled = true;
                        btnRegister.Enabled = true;

                        if (code == 200)
                        {
                            string status = LicenseManager.ExtractJsonString(resp, "status");
                            string confirmedUser = LicenseManager.ExtractJsonString(resp, "username");
                            // Falls back to the typed username when the reply carries none, so the
                            // signature check and saved session always have a user name.
                            if (string.IsNullOrEmpty(confirmedUser)) confirmedUser = user;

                            if (status == "active")
                            {
                                string signature = LicenseManager.ExtractJsonString(resp, "signature");
                                // A reply saying "active" is not enough on its own: the session is
                                // saved and the dialog accepted only when the signature matches
                                // this user and hardware ID.
                                if (LicenseManager.VerifyRsaSignature(confirmedUser, hwid, signature))
                                {
                                    LicenseManager.SaveLocalSession(confirmedUser, hwid, signature);
                                    this.DialogResult = DialogResult.OK;
                                    this.Close();
                                }
                                else SetStatus("Assinatura de sessão inválida.", Color.FromArgb(255, 110, 120));
                            }
                            else
                            {
                                // Any 200 status other than "active", including a missing one, is
                                // treated as awaiting payment; polling starts right away, even
                                // before the checkout is opened.
                                pendingUsername = confirmedUser;
                                cardCheckout.Enabled = true;
                                lblCheckoutTitle.Text = "Conta '" + pendingUsername + "' aguardando pagamento na Cakto";
                                SetStatus("⏳ Conta vinculada a este PC. Abra o checkout da Cakto para pagar e liberar.", Color.FromArgb(255, 215, 110));
                                pollTimer.Start();
                            }
                        }
                        else
                        {
                            // A code of 0 is reported as no connection; other non-200 codes show
                            // the server's "error" field, or the bare HTTP code when that field is
                            // empty.
                            if (code == 0) SetStatus("Sem conexão com o servidor (" + LicenseManager.GetServerUrl() + ").", Color.FromArgb(255, 110, 120));
                            else
                            {
                                string err = LicenseManager.ExtractJsonString(resp, "error");
                                SetStatus(string.IsNullOrEmpty(err) ? "Erro HTTP " + code : err, Color.FromArgb(255, 110, 120));
                            }
                        }
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Asks the server for a checkout link for pendingUsername and this machine's hardware ID,
        /// then opens it in the default browser.
        /// </summary>
        private void OpenCaktoCheckout()
        {
            if (string.IsNullOrEmpty(pendingUsername))
            {
                SetStatus("Crie ou entre na sua conta primeiro.", Color.FromArgb(255, 190, 90));
                return;
            }

            // Disabled while the request runs and re-enabled in the UI callback, so repeated
            // clicks don't create several checkout requests.
            btnOpenCheckout.Enabled = false;
            SetStatus("Abrindo checkout seguro da Cakto...", Color.FromArgb(120, 210, 255));

            // Copied to a local before the worker starts, so the request uses the user who was
            // pending at the time of the click.
            string user = pendingUsername;
            ThreadPool.QueueUserWorkItem(state =>
            {
                int code;
                string hwidStr = LicenseManager.GetHardwareId();
                string jsonBody = string.Format("{{\"username\":\"{0}\",\"hwid\":\"{1}\"}}", LicenseManager.EscapeJson(user), LicenseManager.EscapeJson(hwidStr));
                string resp = LicenseManager.HttpRequest("POST", LicenseManager.GetServerUrl() + "/api/billing/checkout", jsonBody, 12000, out code);
                try
                {
                    this.BeginInvoke(new Action(() =>
                    {
                        btnOpenCheckout.Enabled = true;
                        if (code == 200)
                        {
                            string checkoutUrl = LicenseManager.ExtractJsonString(resp, "checkoutUrl");
                            if (string.IsNullOrEmpty(checkoutUrl) || !checkoutUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                            {
                                SetStatus("O servidor retornou um checkout inválido. Fale com o suporte.", Color.FromArgb(255, 110, 120));
                                return;
                            }

                            try
                            {
                                // UseShellExecute lets Windows pick the default browser for the
                                // URL; a failure to launch is caught and reported instead of
                                // ending the callback.
                                Process.Start(new ProcessStartInfo(checkoutUrl) { UseShellExecute = true });
                                SetStatus("Checkout aberto. Pague com o mesmo e-mail do cadastro; a liberação será automática.",
                                          Color.FromArgb(255, 215, 110));
                                // Calling Start on a timer that is already running has no further
                                // effect, so polling continues at the same 3-second pace.
                                pollTimer.Start();
                            }
                            catch
                            {
                                SetStatus("Não consegui abrir o navegador. Confira o Windows e tente novamente.", Color.FromArgb(255, 110, 120));
                            }
                        }
                        else
                        {
                            // Same error mapping as login: 0 means the server could not be
                            // reached, other codes prefer the server's "error" text.
                            if (code == 0) SetStatus("Servidor offline (" + LicenseManager.GetServerUrl() + ").", Color.FromArgb(255, 110, 120));
                            else
                            {
                                string err = LicenseManager.ExtractJsonString(resp, "error");
                                SetStatus(string.IsNullOrEmpty(err) ? "Erro ao gerar Pix (HTTP " + code + ")" : err, Color.FromArgb(255, 110, 120));
                            }
                        }
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Runs on each timer tick on the UI thread. It reads pendingUsername and the hardware ID
        /// there, then checks account status on a worker. Only an "active" reply whose signature
        /// verifies ends the wait; other replies, failed requests and exceptions leave the timer
        /// running for the next tick.
        /// </summary>
        private void PollAccountStatus()
        {
            if (string.IsNullOrEmpty(pendingUsername) || isPollingBusy) return;
            isPollingBusy = true;
            // Captured on the UI thread so the worker uses fixed values even if pendingUsername
            // changes later.
            string user = pendingUsername;
            string hwid = LicenseManager.GetHardwareId();

            ThreadPool.QueueUserWorkItem(delegate (object state)
            {
                try
                {
                    int code;
                    string jsonBody = string.Format("{{\"username\":\"{0}\",\"hwid\":\"{1}\"}}", LicenseManager.EscapeJson(user), LicenseManager.EscapeJson(hwid));
                    string resp = LicenseManager.HttpRequest("POST", LicenseManager.GetServerUrl() + "/api/auth/verify", jsonBody, 6000, out code);

                    if (code == 200)
                    {
                        string status = LicenseManager.ExtractJsonString(resp, "status");
                        if (status == "active")
                        {
                            string signature = LicenseManager.ExtractJsonString(resp, "signature");
                            if (LicenseManager.VerifyRsaSignature(user, hwid, signature))
                            {
                                // The session is saved on the worker thread before the UI
                                // callback, so it is already stored when the dialog reports
                                // success.
                                LicenseManager.SaveLocalSession(user, hwid, signature);
                                this.BeginInvoke(new Action(() =>
                                {
                                    // Stops the timer before the modal message box; otherwise
                                    // ticks would keep firing while it is open.
                                    pollTimer.Stop();
                                    MessageBox.Show(this, "Conta '" + user + "' liberada com sucesso neste PC!\nBem-vindo ao IxroTor!", "Acesso Liberado!", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    this.DialogResult = DialogResult.OK;
                                    this.Close();
                                }));
                            }
                        }
                    }
                }
                catch { }
                finally { isPollingBusy = false; }
            });
        }
    }
}
