/*
 * A Windows Forms launcher that imports the user's own Xbox 360 ISO into an install folder beside
 * the executable, then starts and watches the game. Main checks which drive the program runs from,
 * points TEMP and TMP at a local temp folder, and holds a per-folder named mutex so only one
 * launcher runs for each install. Prepare runs the ISO extraction on a background task into a
 * uniquely named staging folder and renames it to installation/game only when extraction succeeds.
 * The game and cancellation fields hold the shared state that FormClosing checks before it lets
 * the window close.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CosmicRecompi
{
    internal sealed class Launcher : Form
    {
        private readonly Label status = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Button select = new Button();
        private readonly Button cancel = new Button();
        private readonly Button play = new Button();
        private readonly CheckBox uncapped = new CheckBox();
        private readonly Button saves = new Button();
        /// <summary>
        /// Set by the play button and kept after the process exits; FormClosing only blocks closing
        /// while it is non-null and not yet exited.
        /// </summary>
        private System.Diagnostics.Process game;
        /// <summary>
        /// Non-null only while Prepare is importing; the cancel button and FormClosing treat its
        /// presence as an import in progress.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// Every path the launcher builds or checks is derived from the executable's base
        /// directory.
        /// </summary>
        private readonly string root = AppDomain.CurrentDomain.BaseDirectory;

        public Launcher()
        {
            Text = "Cosmic Recompi — preparar sua cópia";
            ClientSize = new Size(700, 410);
            MinimumSize = new Size(640, 450);
            BackColor = Color.FromArgb(23, 26, 31);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 11F);
            StartPosition = FormStartPosition.CenterScreen;
            var title = new Label { Text = "COSMIC RECOMPI", AutoSize = true, Location = new Point(28, 24), Font = new Font("Segoe UI", 21F, FontStyle.Bold) };
            var note = new Label { Text = "Selecione sua própria ISO de Ben 10: Cosmic Destruction (Xbox 360).\nOs recursos serão importados localmente. Nenhum jogo acompanha este programa.", Location = new Point(30, 80), Size = new Size(630, 55), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            status.Text = "Pronto para verificar sua ISO. Esta build suporta uma edição específica do jogo.";
            status.SetBounds(30, 145, 630, 48);
            status.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            progress.SetBounds(30, 200, 630, 20);
            progress.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            select.Text = "Selecionar ISO e preparar";
            select.SetBounds(30, 240, 275, 38);
            cancel.Text = "Cancelar";
            cancel.SetBounds(320, 240, 130, 38);
            cancel.Enabled = false;
            play.Text = "Jogar — 30 FPS";
            play.SetBounds(30, 292, 275, 38);
            // Checked once here and again after a successful import, so a finished install can be
            // played without an import in this session.
            play.Enabled = InstalledGame.Ready(root);
            uncapped.Text = "FPS ilimitado (indisponível)";
            uncapped.SetBounds(320, 295, 330, 30);
            // The box stays disabled, so its handler only relabels the play button, and its
            // Checked value is what InstalledGame.Start receives.
            uncapped.Enabled = false;
            uncapped.CheckedChanged += (sender, e) => play.Text = uncapped.Checked ? "Jogar — FPS ilimitado" : "Jogar — 30 FPS";
            saves.Text = "Abrir pasta de saves";
            saves.SetBounds(30, 345, 275, 38);
            saves.Click += (sender, e) =>
            {
                string user = Path.Combine(InstalledGame.Installation(root), "user");
                // Shell execution opens the folder in the system file browser; if the folder does
                // not exist yet, a message is shown instead.
                if (Directory.Exists(user)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(user) { UseShellExecute = true });
                else MessageBox.Show(this, "A pasta será criada ao preparar sua ISO.", Text);
            };
            play.Click += (sender, e) =>
            {
                try
                {
                    game = InstalledGame.Start(root, uncapped.Checked);
                    play.Enabled = false;
                    select.Enabled = false;
                    // Exited is raised off the UI thread, so the handler marshals through
                    // BeginInvoke, and the IsDisposed and IsHandleCreated checks skip it when the
                    // form is already gone.
                    game.Exited += (s, args) => { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(() => { play.Enabled = true; select.Enabled = true; status.Text = "Jogo encerrado. Seus saves permanecem na pasta installation/user."; })); };
                    game.EnableRaisingEvents = true;
                    status.Text = "Jogo em execução. FPS e frame time aparecem dentro do jogo.";
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Não foi possível iniciar"); }
            };
            // The async lambda is effectively async void; Prepare catches failures from the import
            // itself inside its own try block.
            select.Click += async (sender, e) => await Prepare();
            cancel.Click += (sender, e) => { if (cancellation != null) cancellation.Cancel(); };
            // Closing during an import is refused and turns into a cancel request, so the user
            // must close again once Prepare's finally clears the token. Closing while the game
            // runs minimizes the window instead.
            FormClosing += (sender, e) => { if (cancellation != null) { e.Cancel = true; cancellation.Cancel(); } if (game != null && !game.HasExited) { e.Cancel = true; WindowState = FormWindowState.Minimized; } };
            Controls.AddRange(new Control[] { title, note, status, progress, select, cancel, play, uncapped, saves });
            if (InstalledGame.Ready(root)) status.Text = "Sua cópia está preparada. Saves em installation/user; padrão: 30 FPS.";
        }

        private async Task Prepare()
        {
            // Repeats Main's drive check so that the ISO import only starts from an install on the
            // drive returned by InstalledGame.Drive.
            if (!Path.GetPathRoot(root).Equals(InstalledGame.Drive(), StringComparison.OrdinalIgnoreCase)) { MessageBox.Show(this, "Extraia este programa para o disco D: antes de continuar.", Text); return; }
            using (var dialog = new OpenFileDialog { Filter = "Imagem Xbox 360 (*.iso)|*.iso", Title = "Selecione sua própria ISO", CheckFileExists = true, AddExtension = false, RestoreDirectory = true })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (!Path.GetPathRoot(dialog.FileName).Equals(InstalledGame.Drive(), StringComparison.OrdinalIgnoreCase)) { MessageBox.Show(this, "Selecione uma ISO no disco D:.", Text); return; }
                string installation = Path.Combine(root, "installation");
                // A fresh GUID in "N" form (32 hex digits, no dashes) keeps each attempt's staging
                // folder distinct, so cancelled partial imports never collide.
                var staging = Path.Combine(installation, "import-" + Guid.NewGuid().ToString("N"));
                var destination = Path.Combine(installation, "game");
                // Because staging is only renamed after a full extraction, an existing game folder
                // means a completed import, and it is never overwritten.
                if (Directory.Exists(destination)) { MessageBox.Show(this, "Já existe uma importação. Ela foi preservada; não será sobrescrita.", Text); return; }
                cancellation = new CancellationTokenSource();
                select.Enabled = false; cancel.Enabled = true;
                // Captured by the extraction callback and only read or written on the background
                // thread.
                DateTime last = DateTime.MinValue;
                var updates = new Progress<Tuple<long, long, string>>(p =>
                {
                    // Example: done 750 of total 3000 gives 75000 / 3000 = 25 percent; a zero
                    // total gives 0, and Math.Min caps the value at 100.
                    progress.Value = p.Item2 == 0 ? 0 : (int)Math.Min(100, p.Item1 * 100 / p.Item2);
                    status.Text = "Importando " + progress.Value + "% — " + p.Item3;
                });
                try
                {
                    status.Text = "Verificando estrutura e edição da ISO…";
                    // Progress was created on the UI thread, so Report posts the handler back to
                    // it while the extraction stays off the UI thread.
                    await Task.Run(() =>
                    {
                        InstalledGame.VerifyRuntime(root);
                        using (var iso = new IsoImage(dialog.FileName))
                            iso.ExtractFresh(staging, cancellation.Token, (done, total, file) =>
                            {
                                DateTime now = DateTime.UtcNow;
                                // Reports are limited to one per 200 ms, and the final report is
                                // always sent because done equals total; the first call passes
                                // because last starts at DateTime.MinValue.
                                if ((now - last).TotalMilliseconds >= 200 || done == total) { last = now; ((IProgress<Tuple<long, long, string>>)updates).Report(Tuple.Create(done, total, file)); }
                            });
                        // Checked again after extraction so a cancel that arrives at the very end
                        // does not promote the staging folder.
                        cancellation.Token.ThrowIfCancellationRequested();
                        // Staging and destination share the installation parent, so the move
                        // renames one folder rather than copying its files.
                        Directory.Move(staging, destination);
                        InstalledGame.CompleteImport(root);
                    });
                    // Runs after the await, back on the UI thread, so it can touch the controls
                    // directly.
                    progress.Value = 100;
                    status.Text = "ISO importada. Recursos locais prontos; os saves serão mantidos separados na pasta user.";
                    play.Enabled = InstalledGame.Ready(root);
                }
                catch (OperationCanceledException) { status.Text = "Cancelado. Arquivos parciais preservados em " + staging; }
                catch (Exception ex) { status.Text = "Não foi possível preparar o jogo."; MessageBox.Show(this, ex.Message, "Falha na preparação", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                finally { cancellation.Dispose(); cancellation = null; select.Enabled = true; cancel.Enabled = false; }
            }
        }

        [STAThread]
        private static void Main(string[] args)
        {
            string appRoot = AppDomain.CurrentDomain.BaseDirectory;
            if (!Path.GetPathRoot(appRoot).Equals(InstalledGame.Drive(), StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Extraia o programa para o disco D:.", "Cosmic Recompi");
                return;
            }
            // Child processes started later inherit these environment variables, so their
            // temporary files also land under the install's temp folder.
            string temp = Path.Combine(appRoot, "temp");
            Directory.CreateDirectory(temp);
            Environment.SetEnvironmentVariable("TEMP", temp);
            Environment.SetEnvironmentVariable("TMP", temp);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string key;
            // Upper-casing the path before hashing makes the key insensitive to path case; the
            // SHA-256 digest becomes 64 hex characters once the dashes are removed.
            using (SHA256 hash = SHA256.Create()) key = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(appRoot.ToUpperInvariant()))).Replace("-", "");
            // The Local\ prefix scopes the mutex to the current session, so one launcher is
            // allowed per install folder in each session.
            using (var single = new Mutex(false, "Local\\CosmicRecompi-" + key))
            {
                bool owned;
                // A zero timeout tests the mutex without blocking; an abandoned mutex means a
                // previous owner died, and this thread now owns it.
                try { owned = single.WaitOne(0); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned) { MessageBox.Show("O launcher desta instalação já está aberto.", "Cosmic Recompi"); return; }
                try
                {
                    using (var launcher = new Launcher())
                    {
                        // With the single argument --render-test, the form is drawn to
                        // launcher-preview.png in the app folder and the program exits without a
                        // message loop.
                        if (args.Length == 1 && args[0] == "--render-test")
                        {
                            launcher.Show();
                            launcher.Refresh();
                            using (var bitmap = new Bitmap(launcher.Width, launcher.Height))
                            {
                                launcher.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                                bitmap.Save(Path.Combine(appRoot, "launcher-preview.png"));
                            }
                            return;
                        }
                        Application.Run(launcher);
                    }
                }
                finally { single.ReleaseMutex(); }
            }
        }
    }
}
