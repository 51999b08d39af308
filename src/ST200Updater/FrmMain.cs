/*
 * Drives a serial-attached instrument from one form. A HEX image is loaded through
 * BostonProtocol.ReadHexFile into the shared static BostonProtocol.FlashBuffer, and a device is
 * found by probing each COM port with a run-mode query. The flash download then runs on a
 * BackgroundWorker, which erases, writes and commits pages and reports progress back to the UI
 * thread. The other buttons reuse SearchBostonPort, which leaves ComPort open on success, then
 * send one command and close the port themselves. Factory-only controls appear only when the first
 * command-line argument is "FABBRICA".
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using OBDAVIO;

namespace ST200Updater
{
    public class FrmMain : Form
    {
        internal Label LblNomeFile;

        internal Button BtnStartUpdate;

        internal Button BtnLoadFile;

        internal StatusStrip BarraStato;

        internal ToolStripStatusLabel StatoLabel;

        internal ToolStripProgressBar StatoProgresso;

        internal BackgroundWorker Worker;

        /// <summary>
        /// Shared by every command. The 38400 baud and 500 ms timeout set in InitializeComponent
        /// are overwritten by SearchBostonPort with 115200 baud and 1000 ms timeouts before each
        /// use.
        /// </summary>
        internal SerialPort ComPort;

        internal OpenFileDialog ApriFile;

        private Label LblInfo;

        private TextBox TxtMatricola;

        internal Button BtnMatricola;

        private TextBox TxtModello;

        private Label LblMatricola;

        private Label LblModello;

        private Button BtnDisplay;

        private Label LblScreen;

        internal Button BtnSetTime;

        internal Button BtnRestartInBoot;

        private System.ComponentModel.IContainer components = null;

        public FrmMain()
        {
            InitializeComponent();
        }

        private void FrmMain_Load(object sender, EventArgs e)
        {
            // Showing Load file here sends BtnStartUpdate_Click down the branch that requires a
            // loaded file name, not the startup-folder scan.
            this.Text += " - V" + Application.ProductVersion;
            this.BtnLoadFile.Visible = true;
            this.LblNomeFile.Visible = true;
            // Compared with ==, so the match is exact and case-sensitive. In that mode the last
            // saved model is restored into TxtModello.
            if (Environment.GetCommandLineArgs().Length > 1 && Environment.GetCommandLineArgs()[1] == "FABBRICA")
            {
                this.BtnMatricola.Visible = true;
                this.TxtMatricola.Visible = true;
                this.TxtModello.Visible = true;
                this.LblMatricola.Visible = true;
                this.LblModello.Visible = true;
                this.BtnRestartInBoot.Visible = true;
                this.TxtModello.Text = BostonXUpdater.Properties.Settings.Default.Modello;
            }
        }

        private void BtnLoadFile_Click(object sender, EventArgs e)
        {
            // The label changes only when ReadHexFile returns 1. Its text then works as the "file
            // loaded" flag that BtnStartUpdate_Click checks.
            if (this.ApriFile.ShowDialog() == DialogResult.OK && BostonProtocol.ReadHexFile(this.ApriFile.FileName) == 1)
                this.LblNomeFile.Text = this.ApriFile.FileName;
        }

        /// <summary>
        /// Tries the port names in the order GetPortNames returns them, stopping at the first port
        /// that answers a run-mode query. Any exception while opening or querying moves on to the
        /// next name. The result is read from ComPort.IsOpen, so an empty port list gives the
        /// warning and false.
        /// </summary>
        private bool SearchBostonPort()
        {
            foreach (string portName in SerialPort.GetPortNames())
            {
                try
                {
                    this.ComPort.PortName = portName;
                    this.ComPort.BaudRate = 115200;
                    this.ComPort.WriteTimeout = 1000;
                    this.ComPort.ReadTimeout = 1000;
                    this.ComPort.Open();
                    BostonProtocol bostonProtocol = new BostonProtocol();
                    // Any non-negative reply counts as a device, whether it is in application or
                    // program mode. The port is left open for the caller.
                    if (bostonProtocol.DGAskRunMode(this.ComPort, (byte)99) >= 0)
                        break;
                    this.ComPort.Close();
                }
                catch
                {
                    continue;
                }
            }
            if (!this.ComPort.IsOpen)
            {
                MessageBox.Show("No device found", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }
            else
                return true;
        }

        private void BtnStartUpdate_Click(object sender, EventArgs e)
        {
            // With Load file hidden, the image comes from *.hex files in the startup folder. A
            // single file is read directly; several are offered in FrmScegliFile.
            if (!this.BtnLoadFile.Visible)
            {
                string[] files = Directory.GetFiles(Application.StartupPath, "*.hex");
                if (files.Length == 0)
                {
                    MessageBox.Show(string.Format("No suitable HEX file in {0}", Application.StartupPath), "Warning", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
                if (files.Length > 1)
                {
                    using (FrmScegliFile frmScegliFile = new FrmScegliFile())
                    {
                        foreach (string file in files)
                            frmScegliFile.ListaFiles.Items.Add(file);
                        if (frmScegliFile.ShowDialog() != DialogResult.OK)
                            return;
                        if (BostonProtocol.ReadHexFile((string)frmScegliFile.ListaFiles.SelectedItem) == 1)
                            this.LblNomeFile.Text = this.ApriFile.FileName;
                    }
                }
                else if (BostonProtocol.ReadHexFile(files[0]) == 1)
                    this.LblNomeFile.Text = this.ApriFile.FileName;
            }
            else if (this.LblNomeFile.Text == "")
            {
                // An empty label means no ReadHexFile call has yet returned 1.
                MessageBox.Show("No file loaded", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            if (!this.SearchBostonPort())
                return;
            // Locks out every other command that would use ComPort during the download.
            // Worker_RunWorkerCompleted re-enables them.
            this.BtnLoadFile.Enabled = false;
            this.BtnStartUpdate.Enabled = false;
            this.BtnMatricola.Enabled = false;
            this.BtnDisplay.Enabled = false;
            this.TxtMatricola.Enabled = false;
            this.TxtModello.Enabled = false;
            this.StatoProgresso.Visible = true;
            // The worker reports byte addresses rather than percentages as progress, so the bar
            // runs from 0 to FLASHSIZE.
            this.StatoProgresso.Maximum = BostonProtocol.FLASHSIZE;
            this.StatoLabel.Text = "Downloading...";
            this.Worker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on a pool thread, so label text goes through Invoke and the bar through
        /// ReportProgress. Every return path still ends in Worker_RunWorkerCompleted, which closes
        /// the port.
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            BostonProtocol bostonProtocol = new BostonProtocol();
            BackgroundWorker backgroundWorker = sender as BackgroundWorker;
            int attempt;
            // Up to five queries. Only program mode lets the download go on and application
            // mode aborts it. A negative reply waits one second; any other value retries at once.
            for (attempt = 0; attempt < 5; ++attempt)
            {
                this.Invoke((MethodInvoker)(() => this.StatoLabel.Text = "Asking run mode..."));
                int runMode = bostonProtocol.DGAskRunMode(this.ComPort, (byte)99);
                if (runMode >= 0)
                {
                    if (runMode == BostonProtocol.DG_MODE_PROGRAM)
                        break;
                    if (runMode == BostonProtocol.DG_MODE_APPLICATION)
                    {
                        MessageBox.Show("Please set instrument in programming mode.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }
                }
                else
                    Thread.Sleep(1000);
            }
            // Reached only when none of the five queries hit break or return, for example five
            // negative replies or five unrecognised mode values.
            if (attempt >= 5)
            {
                MessageBox.Show("Failed to ask run mode.", "CRITICAL", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            else
            {
                backgroundWorker.ReportProgress(0);
                this.Invoke((MethodInvoker)(() => this.StatoLabel.Text = "Flash downloading..."));
                // Walks the image in 4096-byte blocks inside 32 KiB pages (mask 32767). Example:
                // at 0x8000 the page is erased and the block is written at offset 0. At 0xF000,
                // (0xF000+4095)&0x7FFF is 0x7FFF, so the page at 0xF000&0xFFFF8000 = 0x8000 is
                // committed.
                for (int address = BostonProtocol.FLASHSTART; address < BostonProtocol.FLASHSIZE; address += 4096)
                {
                    backgroundWorker.ReportProgress(address);
                    if (backgroundWorker.CancellationPending)
                        return;
                    // Each failure sleeps 1200 ms and restarts from the erase check, so a failed
                    // write to a page's first block erases that page again. The fifth failure
                    // shows a message and returns.
                    int retry = 0;
                    while (retry < 5)
                    {
                        // The && short-circuit sends an erase only for page-aligned addresses; a
                        // non-zero reply is a failure.
                        if ((address & 32767) == 0 && bostonProtocol.DGEraseFlashPage(this.ComPort, (byte)99, (uint)address) != 0)
                        {
                            if (retry < 4)
                                Thread.Sleep(1200);
                            else
                            {
                                MessageBox.Show("Failed to erase page", "CRITICAL", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                return;
                            }
                        }
                        else
                        {
                            int blankBytes;
                            // Counts leading 0xFF bytes. A block whose 4096 bytes are all 0xFF is
                            // not sent, but the commit check below still runs for it.
                            for (blankBytes = 0; blankBytes < 4096 && BostonProtocol.FlashBuffer[address + blankBytes] == byte.MaxValue; ++blankBytes)
                            {
                            }
                            // The block is written at its offset within the 32 KiB page, not at
                            // its absolute address.
                            if (blankBytes < 4096 && bostonProtocol.DGWriteBlockBuffer(this.ComPort, (byte)99, (uint)(address & 32767), BostonProtocol.FlashBuffer, address, 4096) != 0)
                            {
                                if (retry < 4)
                                    Thread.Sleep(1200);
                                else
                                {
                                    MessageBox.Show("Failed to write to page buffer", "CRITICAL", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                    return;
                                }
                            }
                            else
                            {
                                // + binds tighter than &, so the sum is masked. This is true only
                                // for the last block of a page.
                                if ((address + 4095 & 32767) == 32767 && bostonProtocol.DGWriteBufferToFlash(this.ComPort, (byte)99, (uint)(address & 0xFFFF8000)) != 0)
                                {
                                    if (retry < 4)
                                        Thread.Sleep(1200);
                                    else
                                    {
                                        MessageBox.Show("Failed write flash page", "CRITICAL", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                        return;
                                    }
                                }
                                else
                                    break;
                            }
                        }
                        ++retry;
                    }
                }
                // Sent only after the whole range is written; the failure and cancellation returns
                // skip it.
                bostonProtocol.DGReset(this.ComPort, (byte)99);
            }
        }

        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Values are block start addresses: first 0, then each address from FLASHSTART onward,
            // all below Maximum.
            this.StatoProgresso.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Runs on the UI thread after DoWork ends by any path. Exceptions from Close are
        /// swallowed, so a port that is already closed causes no error.
        /// </summary>
        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.StatoLabel.Text = "Ready";
            this.StatoProgresso.Visible = false;
            this.BtnLoadFile.Enabled = true;
            this.BtnStartUpdate.Enabled = true;
            this.BtnMatricola.Enabled = true;
            this.BtnDisplay.Enabled = true;
            this.TxtMatricola.Enabled = true;
            this.TxtModello.Enabled = true;
            try
            {
                this.ComPort.Close();
            }
            catch (Exception)
            {
            }
        }

        private bool CheckMatricola()
        {
            int result;
            // Accepts only text that parses as an int. "12345" passes; "", "12a" and "9999999999"
            // (allowed by MaxLength 10 but out of int range) fail.
            if (int.TryParse(this.TxtMatricola.Text, out result))
                return true;
            MessageBox.Show("Invalid serial number!", "Attention", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            return false;
        }

        private bool CheckModello()
        {
            if (this.TxtModello.Text.Length > 0)
                return true;
            MessageBox.Show("Model cannot be empty!", "Attention", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            return false;
        }

        private void BtnMatricola_Click(object sender, EventArgs e)
        {
            // The short-circuit validates both fields before any port is opened.
            if (!this.CheckMatricola() || !this.CheckModello() || !this.SearchBostonPort())
                return;
            BostonProtocol bostonProtocol = new BostonProtocol();
            int result = bostonProtocol.SetMatricola(this.ComPort, (byte)99, this.TxtMatricola.Text, this.TxtModello.Text);
            if (result != 0)
                MessageBox.Show("Failed to set serial number!", "Attention", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            else
                MessageBox.Show("Serial number written successfully!", "Attention", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            // The model is saved whether or not the device accepted the serial number.
            BostonXUpdater.Properties.Settings.Default.Modello = this.TxtModello.Text;
            BostonXUpdater.Properties.Settings.Default.Save();
            this.ComPort.Close();
        }

        private void BtnDisplay_Click(object sender, EventArgs e)
        {
            if (!this.SearchBostonPort())
                return;
            BostonProtocol bostonProtocol = new BostonProtocol();
            // Screen capture is allowed only in application mode. Both refusal branches close the
            // port that SearchBostonPort left open.
            int runMode = bostonProtocol.DGAskRunMode(this.ComPort, (byte)99);
            if (runMode < 0)
            {
                MessageBox.Show("Failed to ask run mode.", "CRITICAL", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                this.ComPort.Close();
            }
            else if (runMode != BostonProtocol.DG_MODE_APPLICATION)
            {
                MessageBox.Show("Function available only in application mode.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                this.ComPort.Close();
            }
            else
            {
                Graphics graphics = this.LblScreen.CreateGraphics();
                // One line holds 320 pixels of 2 bytes each (RGB565).
                byte[] lineData = new byte[640];
                Bitmap image = new Bitmap(240, 320, graphics);
                System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
                for (int line = 0; line < 240; ++line)
                {
                    // This request uses address 1, not the 99 used elsewhere. A failed line stops
                    // the loop, leaving the remaining bitmap columns untouched.
                    if (bostonProtocol.AskDisplayLine(this.ComPort, (byte)1, line, lineData) != 0)
                        break;
                    for (int pixel = 0; pixel < 320; ++pixel)
                    {
                        // Low byte first.
                        int rgb565 = lineData[pixel * 2] + lineData[pixel * 2 + 1] * 256;
                        // Expands the 5/6/5-bit fields to 8 bits by shifting. Example: 0xF800
                        // gives red 31<<3 = 248, green 0, blue 0.
                        Color color = Color.FromArgb(byte.MaxValue, rgb565 >> 11 << 3, (rgb565 >> 5 & 63) << 2, (rgb565 & 31) << 3);
                        // Rotates the image: device line n becomes bitmap column n and pixel p
                        // becomes row 319-p, producing the 240×320 portrait bitmap.
                        image.SetPixel(line, 319 - pixel, color);
                    }
                }
                graphics.DrawImage(image, 0, 0);
                // The capture is drawn onto LblScreen and also copied to the clipboard.
                Clipboard.SetImage(image);
                graphics.Dispose();
                this.ComPort.Close();
                // Writes the capture time in milliseconds to the debug output only.
                System.Diagnostics.Debug.Print(stopwatch.ElapsedMilliseconds.ToString());
            }
        }

        private void BtnSetTime_Click(object sender, EventArgs e)
        {
            if (!this.SearchBostonPort())
                return;
            BostonProtocol bostonProtocol = new BostonProtocol();
            int result = bostonProtocol.SetTime(this.ComPort, (byte)99);
            // The port is closed before any message box appears.
            this.ComPort.Close();
            if (result != 0)
                MessageBox.Show("Failed to set actual time!", "Attention", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            else
                MessageBox.Show("Actual time successfully set!", "Attention", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            // The model is stored only when the factory controls are shown, but the settings are
            // saved in every case.
            if (this.TxtModello.Visible)
                BostonXUpdater.Properties.Settings.Default.Modello = this.TxtModello.Text;
            BostonXUpdater.Properties.Settings.Default.Save();
        }

        private void BtnRestartInBoot_Click(object sender, EventArgs e)
        {
            if (!this.SearchBostonPort())
                return;
            BostonProtocol bostonProtocol = new BostonProtocol();
            // The button is visible only in factory mode.
            int result = bostonProtocol.RestartInBootloader(this.ComPort, (byte)99);
            this.ComPort.Close();
            if (result != 0)
                MessageBox.Show("Failed to reboot!", "Attention", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            else
                MessageBox.Show("Reboot successfully sent!", "Attention", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        protected override void Dispose(bool disposing)
        {
            // ComPort was constructed with this container, so it is disposed along with it.
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and wires every control. WorkerReportsProgress must stay true, or the worker's
        /// ReportProgress calls throw InvalidOperationException. WorkerSupportsCancellation is what
        /// lets the CancellationPending check in DoWork ever see true.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FrmMain));
            this.LblNomeFile = new Label();
            this.BtnStartUpdate = new Button();
            this.BtnLoadFile = new Button();
            this.BarraStato = new StatusStrip();
            this.StatoLabel = new ToolStripStatusLabel();
            this.StatoProgresso = new ToolStripProgressBar();
            this.Worker = new BackgroundWorker();
            this.ComPort = new SerialPort(this.components);
            this.ApriFile = new OpenFileDialog();
            this.LblInfo = new Label();
            this.TxtMatricola = new TextBox();
            this.BtnMatricola = new Button();
            this.TxtModello = new TextBox();
            this.LblMatricola = new Label();
            this.LblModello = new Label();
            this.BtnDisplay = new Button();
            this.LblScreen = new Label();
            this.BtnSetTime = new Button();
            this.BtnRestartInBoot = new Button();
            this.BarraStato.SuspendLayout();
            this.SuspendLayout();
            this.LblNomeFile.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.LblNomeFile.AutoEllipsis = true;
            this.LblNomeFile.BackColor = Color.LightSkyBlue;
            this.LblNomeFile.BorderStyle = BorderStyle.FixedSingle;
            this.LblNomeFile.Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            this.LblNomeFile.Location = new Point(18, 345);
            this.LblNomeFile.Margin = new Padding(4, 0, 4, 0);
            this.LblNomeFile.Name = "LblNomeFile";
            this.LblNomeFile.Size = new Size(437, 34);
            this.LblNomeFile.TabIndex = 10;
            this.LblNomeFile.TextAlign = ContentAlignment.MiddleLeft;
            this.LblNomeFile.Visible = false;
            this.BtnStartUpdate.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.BtnStartUpdate.Location = new Point(465, 384);
            this.BtnStartUpdate.Margin = new Padding(4, 5, 4, 5);
            this.BtnStartUpdate.Name = "BtnStartUpdate";
            this.BtnStartUpdate.Size = new Size(166, 35);
            this.BtnStartUpdate.TabIndex = 8;
            this.BtnStartUpdate.Text = "Start update";
            this.BtnStartUpdate.UseVisualStyleBackColor = true;
            this.BtnStartUpdate.Click += new EventHandler(this.BtnStartUpdate_Click);
            this.BtnLoadFile.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.BtnLoadFile.Location = new Point(465, 345);
            this.BtnLoadFile.Margin = new Padding(4, 5, 4, 5);
            this.BtnLoadFile.Name = "BtnLoadFile";
            this.BtnLoadFile.Size = new Size(166, 35);
            this.BtnLoadFile.TabIndex = 7;
            this.BtnLoadFile.Text = "Load file";
            this.BtnLoadFile.UseVisualStyleBackColor = true;
            this.BtnLoadFile.Visible = false;
            this.BtnLoadFile.Click += new EventHandler(this.BtnLoadFile_Click);
            this.BarraStato.Items.AddRange(new ToolStripItem[2]
            {
                this.StatoLabel,
                this.StatoProgresso
            });
            this.BarraStato.Location = new Point(0, 468);
            this.BarraStato.Name = "BarraStato";
            this.BarraStato.Padding = new Padding(2, 0, 21, 0);
            this.BarraStato.Size = new Size(650, 34);
            this.BarraStato.SizingGrip = false;
            this.BarraStato.TabIndex = 12;
            this.BarraStato.Text = "StatusStrip1";
            this.StatoLabel.AutoSize = false;
            this.StatoLabel.Name = "StatoLabel";
            this.StatoLabel.Size = new Size(120, 29);
            this.StatoLabel.Text = "Ready";
            this.StatoLabel.TextAlign = ContentAlignment.MiddleLeft;
            this.StatoProgresso.Name = "StatoProgresso";
            this.StatoProgresso.Size = new Size(300, 28);
            this.StatoProgresso.Visible = false;
            this.Worker.WorkerReportsProgress = true;
            this.Worker.WorkerSupportsCancellation = true;
            this.Worker.DoWork += new DoWorkEventHandler(this.Worker_DoWork);
            this.Worker.ProgressChanged += new ProgressChangedEventHandler(this.Worker_ProgressChanged);
            this.Worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.Worker_RunWorkerCompleted);
            this.ComPort.BaudRate = 38400;
            this.ComPort.ReadTimeout = 500;
            this.ApriFile.DefaultExt = "hex";
            this.ApriFile.Filter = "Hex files|*.hex";
            this.ApriFile.Title = "Choose file to load";
            this.LblInfo.BackColor = Color.Gainsboro;
            this.LblInfo.BorderStyle = BorderStyle.FixedSingle;
            this.LblInfo.Location = new Point(18, 16);
            this.LblInfo.Margin = new Padding(4, 0, 4, 0);
            this.LblInfo.Name = "LblInfo";
            this.LblInfo.Size = new Size(365, 324);
            this.LblInfo.TabIndex = 13;
            this.LblInfo.Text = "Collegare lo strumento con la porta USB";
            this.LblInfo.TextAlign = ContentAlignment.MiddleCenter;
            this.TxtMatricola.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.TxtMatricola.Font = new Font("Courier New", 9.75f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.TxtMatricola.Location = new Point(18, 437);
            this.TxtMatricola.Margin = new Padding(4, 5, 4, 5);
            this.TxtMatricola.MaxLength = 10;
            this.TxtMatricola.Name = "TxtMatricola";
            this.TxtMatricola.Size = new Size(122, 22);
            this.TxtMatricola.TabIndex = 14;
            this.TxtMatricola.Visible = false;
            this.BtnMatricola.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.BtnMatricola.Location = new Point(343, 423);
            this.BtnMatricola.Margin = new Padding(4, 5, 4, 5);
            this.BtnMatricola.Name = "BtnMatricola";
            this.BtnMatricola.Size = new Size(112, 35);
            this.BtnMatricola.TabIndex = 15;
            this.BtnMatricola.Text = "Set serial";
            this.BtnMatricola.UseVisualStyleBackColor = true;
            this.BtnMatricola.Visible = false;
            this.BtnMatricola.Click += new EventHandler(this.BtnMatricola_Click);
            this.TxtModello.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.TxtModello.Font = new Font("Courier New", 9.75f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.TxtModello.Location = new Point(148, 437);
            this.TxtModello.Margin = new Padding(4, 5, 4, 5);
            this.TxtModello.MaxLength = 10;
            this.TxtModello.Name = "TxtModello";
            this.TxtModello.Size = new Size(162, 22);
            this.TxtModello.TabIndex = 16;
            this.TxtModello.Visible = false;
            this.LblMatricola.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.LblMatricola.AutoSize = true;
            this.LblMatricola.Location = new Point(14, 406);
            this.LblMatricola.Name = "LblMatricola";
            this.LblMatricola.Size = new Size(107, 20);
            this.LblMatricola.TabIndex = 17;
            this.LblMatricola.Text = "Serial number";
            this.LblMatricola.Visible = false;
            this.LblModello.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.LblModello.AutoSize = true;
            this.LblModello.Location = new Point(144, 405);
            this.LblModello.Name = "LblModello";
            this.LblModello.Size = new Size(52, 20);
            this.LblModello.TabIndex = 17;
            this.LblModello.Text = "Model";
            this.LblModello.Visible = false;
            this.BtnDisplay.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.BtnDisplay.Location = new Point(465, 423);
            this.BtnDisplay.Name = "BtnDisplay";
            this.BtnDisplay.Size = new Size(165, 35);
            this.BtnDisplay.TabIndex = 18;
            this.BtnDisplay.Text = "Screen capture";
            this.BtnDisplay.UseVisualStyleBackColor = true;
            this.BtnDisplay.Click += new EventHandler(this.BtnDisplay_Click);
            this.LblScreen.BackColor = Color.Gainsboro;
            this.LblScreen.BorderStyle = BorderStyle.FixedSingle;
            this.LblScreen.Location = new Point(391, 16);
            this.LblScreen.Margin = new Padding(4, 0, 4, 0);
            this.LblScreen.Name = "LblScreen";
            this.LblScreen.Size = new Size(240, 324);
            this.LblScreen.TabIndex = 13;
            this.LblScreen.TextAlign = ContentAlignment.MiddleCenter;
            this.BtnSetTime.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.BtnSetTime.Location = new Point(343, 384);
            this.BtnSetTime.Margin = new Padding(4, 5, 4, 5);
            this.BtnSetTime.Name = "BtnSetTime";
            this.BtnSetTime.Size = new Size(112, 35);
            this.BtnSetTime.TabIndex = 15;
            this.BtnSetTime.Text = "Set time";
            this.BtnSetTime.UseVisualStyleBackColor = true;
            this.BtnSetTime.Click += new EventHandler(this.BtnSetTime_Click);
            this.BtnRestartInBoot.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.BtnRestartInBoot.Location = new Point(223, 384);
            this.BtnRestartInBoot.Margin = new Padding(4, 5, 4, 5);
            this.BtnRestartInBoot.Name = "BtnRestartInBoot";
            this.BtnRestartInBoot.Size = new Size(112, 35);
            this.BtnRestartInBoot.TabIndex = 19;
            this.BtnRestartInBoot.Text = "Boot loader";
            this.BtnRestartInBoot.UseVisualStyleBackColor = true;
            this.BtnRestartInBoot.Visible = false;
            this.BtnRestartInBoot.Click += new EventHandler(this.BtnRestartInBoot_Click);
            this.AutoScaleDimensions = new SizeF(9f, 20f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(650, 502);
            this.Controls.Add(this.BtnRestartInBoot);
            this.Controls.Add(this.BtnDisplay);
            this.Controls.Add(this.LblModello);
            this.Controls.Add(this.LblMatricola);
            this.Controls.Add(this.TxtModello);
            this.Controls.Add(this.BtnSetTime);
            this.Controls.Add(this.BtnMatricola);
            this.Controls.Add(this.TxtMatricola);
            this.Controls.Add(this.LblScreen);
            this.Controls.Add(this.LblInfo);
            this.Controls.Add(this.BarraStato);
            this.Controls.Add(this.LblNomeFile);
            this.Controls.Add(this.BtnStartUpdate);
            this.Controls.Add(this.BtnLoadFile);
            this.Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Margin = new Padding(4, 5, 4, 5);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = nameof(FrmMain);
            this.Text = "Boston X Updater";
            this.Load += new EventHandler(this.FrmMain_Load);
            this.BarraStato.ResumeLayout(false);
            this.BarraStato.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
