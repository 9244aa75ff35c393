/*
 * Builds a right-to-left setup dialog in code and turns the user's choice of one of three sync
 * modes into a saved BackupConfig. The three radio buttons call ToggleMode, which shows only the
 * matching input panel. The panels all sit at the same spot, and their fields are read only in
 * OnStart. OnStart checks the fields of the checked mode and stops at the first failure with a
 * message in lblStatus. On success it builds the config, calls Save, stores it in Result and
 * closes with DialogResult.OK. Result therefore stays null unless a valid start was clicked.
 */
using System.Security.Cryptography;

namespace HydraBackup;

public class SetupForm : Form
{
    private readonly RadioButton rbLocal;
    private readonly RadioButton rbCloud;
    private readonly RadioButton rbP2P;
    /// <summary>
    /// The three panels are placed at the same location and size, so only the one ToggleMode leaves
    /// visible should show its fields.
    /// </summary>
    private readonly Panel panelLocal, panelCloud, panelP2P;
    private readonly TextBox txtSource, txtDest, txtClientName, txtToken, txtDestCloud, txtPairCode, txtP2PFolder;
    private readonly RadioButton rbSender, rbReceiver;
    private readonly NumericUpDown numInterval;
    private readonly Label lblStatus;

    /// <summary>
    /// Stays null until OnStart accepts the input, so a caller should read it only when the dialog
    /// returned DialogResult.OK.
    /// </summary>
    public BackupConfig? Result { get; private set; }

    public SetupForm()
    {
        Text = "HydraOPS Backup Sync — إعداد";
        Size = new Size(520, 520);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        Font = new Font("Segoe UI", 10);
        BackColor = Color.White;
        RightToLeft = RightToLeft.Yes;
        // With RightToLeftLayout on, WinForms mirrors child X coordinates, so a Location of x=20
        // is measured from the right edge of the form.
        RightToLeftLayout = true;

        // Running vertical cursor for the top-level controls; each section advances it by its own
        // height plus spacing.
        int y = 15;

        // ── Title ──
        Controls.Add(new Label
        {
            Text = "إعداد مزامنة النسخ الاحتياطي",
            Location = new Point(20, y), Size = new Size(460, 30),
            Font = new Font("Segoe UI", 14, FontStyle.Bold),
            ForeColor = Color.FromArgb(15, 23, 42)
        });
        y += 40;

        // ── Mode: P2P or Cloud ──
        rbP2P = new RadioButton { Text = "مزامنة P2P (جهاز ↔ جهاز)", Location = new Point(20, y), AutoSize = true, Checked = true };
        rbCloud = new RadioButton { Text = "تحميل من السحابة", Location = new Point(250, y), AutoSize = true };
        Controls.Add(rbP2P); Controls.Add(rbCloud);
        y += 28;

        rbLocal = new RadioButton { Text = "مزامنة مجلد محلي / شبكة", Location = new Point(20, y), AutoSize = true };
        Controls.Add(rbLocal);
        // All three buttons share one handler because checking one radio button unchecks the
        // others, and ToggleMode rereads all three states.
        rbP2P.CheckedChanged += (_, _) => ToggleMode();
        rbLocal.CheckedChanged += (_, _) => ToggleMode();
        rbCloud.CheckedChanged += (_, _) => ToggleMode();
        y += 35;

        // ── Cloud panel ──
        panelCloud = new Panel { Location = new Point(0, y), Size = new Size(520, 230), Visible = true };
        int py = 5;
        panelCloud.Controls.Add(new Label { Text = "اسم العميل:", Location = new Point(20, py), AutoSize = true });
        py += 25;
        // Path, token and code boxes override the form's right-to-left setting so their Latin text
        // reads left to right.
        txtClientName = new TextBox { Location = new Point(20, py), Size = new Size(460, 28), RightToLeft = RightToLeft.No };
        panelCloud.Controls.Add(txtClientName);
        py += 38;
        panelCloud.Controls.Add(new Label { Text = "رمز الربط (Token):", Location = new Point(20, py), AutoSize = true });
        py += 25;
        txtToken = new TextBox { Location = new Point(20, py), Size = new Size(460, 28), RightToLeft = RightToLeft.No };
        panelCloud.Controls.Add(txtToken);
        py += 38;
        panelCloud.Controls.Add(new Label { Text = "مجلد الحفظ المحلي:", Location = new Point(20, py), AutoSize = true });
        py += 25;
        txtDestCloud = new TextBox { Location = new Point(20, py), Size = new Size(370, 28), RightToLeft = RightToLeft.No };
        panelCloud.Controls.Add(txtDestCloud);
        var btnBrowseC = new Button { Text = "تصفح", Location = new Point(395, py - 2), Size = new Size(85, 30) };
        btnBrowseC.Click += (_, _) => BrowseFolder(txtDestCloud);
        panelCloud.Controls.Add(btnBrowseC);
        Controls.Add(panelCloud);

        // ── P2P panel ──
        panelP2P = new Panel { Location = new Point(0, y), Size = new Size(520, 230), Visible = true };
        py = 5;

        // Role: sender or receiver
        panelP2P.Controls.Add(new Label { Text = "الدور:", Location = new Point(20, py), AutoSize = true });
        rbSender = new RadioButton { Text = "مرسل (يراقب مجلد ويرسل)", Location = new Point(80, py), AutoSize = true, Checked = true };
        rbReceiver = new RadioButton { Text = "مستقبل (يستلم ويحفظ)", Location = new Point(300, py), AutoSize = true };
        panelP2P.Controls.Add(rbSender); panelP2P.Controls.Add(rbReceiver);
        py += 35;

        panelP2P.Controls.Add(new Label { Text = "كود الربط (6 أحرف):", Location = new Point(20, py), AutoSize = true });
        py += 25;
        // MaxLength caps input at 6 characters and CharacterCasing.Upper forces capitals as typed,
        // matching what the generator produces.
        txtPairCode = new TextBox { Location = new Point(20, py), Size = new Size(200, 28), RightToLeft = RightToLeft.No, MaxLength = 6, CharacterCasing = CharacterCasing.Upper };
        panelP2P.Controls.Add(txtPairCode);
        var btnGenCode = new Button { Text = "توليد كود", Location = new Point(230, py - 2), Size = new Size(100, 30) };
        btnGenCode.Click += (_, _) => {
            // A 32-character alphabet with no I, O, 0 or 1.
            const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            // Each of the 6 characters is drawn on its own with RandomNumberGenerator.GetInt32,
            // which picks uniformly from 0 to 31. This gives 32^6, or about 1.07 billion, possible
            // codes.
            txtPairCode.Text = new string(Enumerable.Range(0, 6).Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)]).ToArray());
        };
        panelP2P.Controls.Add(btnGenCode);
        py += 38;

        panelP2P.Controls.Add(new Label { Text = "المجلد:", Location = new Point(20, py), AutoSize = true });
        py += 25;
        txtP2PFolder = new TextBox { Location = new Point(20, py), Size = new Size(370, 28), RightToLeft = RightToLeft.No };
        panelP2P.Controls.Add(txtP2PFolder);
        var btnBrowseP = new Button { Text = "تصفح", Location = new Point(395, py - 2), Size = new Size(85, 30) };
        btnBrowseP.Click += (_, _) => BrowseFolder(txtP2PFolder);
        panelP2P.Controls.Add(btnBrowseP);
        Controls.Add(panelP2P);

        // ── Local panel ──
        panelLocal = new Panel { Location = new Point(0, y), Size = new Size(520, 230), Visible = false };
        int ly = 5;
        panelLocal.Controls.Add(new Label { Text = "مجلد النسخ الاحتياطي (المصدر):", Location = new Point(20, ly), AutoSize = true });
        ly += 25;
        txtSource = new TextBox { Location = new Point(20, ly), Size = new Size(370, 28), RightToLeft = RightToLeft.No };
        panelLocal.Controls.Add(txtSource);
        var btnBrowseSrc = new Button { Text = "تصفح", Location = new Point(395, ly - 2), Size = new Size(85, 30) };
        btnBrowseSrc.Click += (_, _) => BrowseFolder(txtSource);
        panelLocal.Controls.Add(btnBrowseSrc);
        ly += 38;

        panelLocal.Controls.Add(new Label { Text = "مجلد الحفظ (الوجهة):", Location = new Point(20, ly), AutoSize = true });
        ly += 25;
        txtDest = new TextBox { Location = new Point(20, ly), Size = new Size(370, 28), RightToLeft = RightToLeft.No };
        panelLocal.Controls.Add(txtDest);
        var btnBrowseDst = new Button { Text = "تصفح", Location = new Point(395, ly - 2), Size = new Size(85, 30) };
        btnBrowseDst.Click += (_, _) => BrowseFolder(txtDest);
        panelLocal.Controls.Add(btnBrowseDst);
        Controls.Add(panelLocal);
        // One shared advance past the overlapping panels: 230 pixels of panel height plus a
        // 10-pixel gap.
        y += 240;

        // ── Interval ──
        Controls.Add(new Label { Text = "المزامنة كل (دقيقة):", Location = new Point(20, y), AutoSize = true });
        // Limits the interval to 5–1440 minutes with 60 as the default. Only the cloud and local
        // branches of OnStart copy this value into the config.
        numInterval = new NumericUpDown { Location = new Point(200, y - 2), Size = new Size(80, 28), Minimum = 5, Maximum = 1440, Value = 60, RightToLeft = RightToLeft.No };
        Controls.Add(numInterval);
        y += 40;

        // Status
        lblStatus = new Label { Text = "", Location = new Point(20, y), Size = new Size(460, 25), ForeColor = Color.Red };
        Controls.Add(lblStatus);
        y += 30;

        // Start button
        var btnStart = new Button
        {
            Text = "بدء المزامنة",
            Location = new Point(150, y), Size = new Size(200, 40),
            BackColor = Color.FromArgb(15, 23, 42), ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 11, FontStyle.Bold)
        };
        // All validation and saving happens in OnStart; the dialog closes only from there.
        btnStart.Click += OnStart;
        Controls.Add(btnStart);
        ToggleMode();
    }

    private void ToggleMode()
    {
        // Each panel's visibility is set straight from its radio button. The constructor calls
        // this once, so the visible panel follows the checked mode from the start.
        panelP2P.Visible = rbP2P.Checked;
        panelCloud.Visible = rbCloud.Checked;
        panelLocal.Visible = rbLocal.Checked;
    }

    private void BrowseFolder(TextBox target)
    {
        // The target box is overwritten only on OK, so cancelling the dialog keeps whatever path
        // was already typed.
        using var dlg = new FolderBrowserDialog { Description = "اختر المجلد", ShowNewFolderButton = true };
        if (dlg.ShowDialog() == DialogResult.OK)
            target.Text = dlg.SelectedPath;
    }

    /// <summary>
    /// Checks P2P first, then cloud, and treats anything else as local mode. Any failed check
    /// writes a message to lblStatus and returns, leaving Result and the dialog unchanged.
    /// </summary>
    private void OnStart(object? sender, EventArgs e)
    {
        if (rbP2P.Checked)
        {
            // The length check runs on the untrimmed text, so exactly six characters must be in
            // the box.
            if (string.IsNullOrWhiteSpace(txtPairCode.Text) || txtPairCode.Text.Length != 6)
            { lblStatus.Text = "كود الربط يجب أن يكون 6 أحرف"; return; }
            if (string.IsNullOrWhiteSpace(txtP2PFolder.Text))
            { lblStatus.Text = "حدد المجلد"; return; }
            // The role decides which config path gets the folder: a sender's folder becomes
            // SourcePath and a receiver's becomes DestPath, and the other path is left empty.
            var role = rbSender.Checked ? "sender" : "receiver";
            Result = new BackupConfig
            {
                Mode = "p2p",
                P2PRole = role,
                PairCode = txtPairCode.Text.Trim().ToUpper(),
                SourcePath = role == "sender" ? txtP2PFolder.Text.Trim() : "",
                DestPath = role == "receiver" ? txtP2PFolder.Text.Trim() : "",
                ClientName = "p2p-" + role,
                ClientId = "p2p-" + txtPairCode.Text.Trim().ToUpper()
            };
            // P2P saves and closes here and returns early, because the shared Save at the end is
            // reached only by the cloud and local branches.
            Result.Save();
            DialogResult = DialogResult.OK; Close();
            return;
        }

        if (rbCloud.Checked)
        {
            // The checks run in field order, so only the first empty field is reported.
            if (string.IsNullOrWhiteSpace(txtClientName.Text)) { lblStatus.Text = "أدخل اسم العميل"; return; }
            if (string.IsNullOrWhiteSpace(txtToken.Text)) { lblStatus.Text = "أدخل رمز الربط"; return; }
            if (string.IsNullOrWhiteSpace(txtDestCloud.Text)) { lblStatus.Text = "حدد مجلد الحفظ"; return; }

            Result = new BackupConfig
            {
                Mode = "cloud",
                ClientName = txtClientName.Text.Trim(),
                ClientId = txtClientName.Text.Trim().ToLower().Replace(" ", "-"),
                AgentToken = txtToken.Text.Trim(),
                DestPath = txtDestCloud.Text.Trim(),
                IntervalMinutes = (int)numInterval.Value,
                RelayUrl = "https://relay.example"
            };
        }
        else
        {
            if (string.IsNullOrWhiteSpace(txtSource.Text)) { lblStatus.Text = "حدد مجلد المصدر"; return; }
            if (string.IsNullOrWhiteSpace(txtDest.Text)) { lblStatus.Text = "حدد مجلد الوجهة"; return; }
            // Letter case and a trailing separator are ignored, as Windows paths ignore them.
            if (string.Equals(txtSource.Text.Trim().TrimEnd('\\', '/'), txtDest.Text.Trim().TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) { lblStatus.Text = "المصدر والوجهة لا يمكن أن يكونا نفس المجلد"; return; }

            Result = new BackupConfig
            {
                Mode = "local",
                SourcePath = txtSource.Text.Trim(),
                DestPath = txtDest.Text.Trim(),
                ClientName = "local",
                ClientId = "local",
                IntervalMinutes = (int)numInterval.Value
            };
        }

        // Reached only after the cloud or local branch has assigned Result, so Result is never
        // null here.
        Result.Save();
        DialogResult = DialogResult.OK;
        Close();
    }
}
