namespace SAPMassUploader
{
    public partial class MainForm
    {
        private void InitializeComponent()
        {
            this.tabControl = new System.Windows.Forms.TabControl();
            this.tabPageProcess = new System.Windows.Forms.TabPage();
            this.tabPageRecord = new System.Windows.Forms.TabPage();
            this.panelRecord = new System.Windows.Forms.Panel();
            this.btnStopRecording = new System.Windows.Forms.Button();
            this.btnRecordWithTracker = new System.Windows.Forms.Button();
            this.btnStartRecordingTab = new System.Windows.Forms.Button();
            this.txtRecordTransaction = new System.Windows.Forms.TextBox();
            this.lblRecordTransaction = new System.Windows.Forms.Label();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.groupActions = new System.Windows.Forms.GroupBox();
            this.dgvActions = new System.Windows.Forms.DataGridView();
            this.colEnabled = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.colUseDefault = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.colNumber = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colType = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colElementId = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colValue = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colExcelColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colAddToExcel = new System.Windows.Forms.DataGridViewButtonColumn();
            this.panelActionsButtons = new System.Windows.Forms.Panel();
            this.lblControl = new System.Windows.Forms.Label();
            this.chkExpertMode = new System.Windows.Forms.CheckBox();
            this.btnAutoMapping = new System.Windows.Forms.Button();
            this.btnRemoveAutoMapping = new System.Windows.Forms.Button();
            this.groupExcel = new System.Windows.Forms.GroupBox();
            this.oleExcelHost = new SAPMassUploader.ExcelHost.OleExcelHost();
            this.panelExcelButtons = new System.Windows.Forms.Panel();
            this.btnSaveExcel = new System.Windows.Forms.Button();
            this.btnClearTable = new System.Windows.Forms.Button();
            this.btnDeleteRows = new System.Windows.Forms.Button();
            this.btnSearchData = new System.Windows.Forms.Button();
            this.lblEditInTable = new System.Windows.Forms.Label();
            this.panelTop = new System.Windows.Forms.Panel();
            this.btnLanguage = new System.Windows.Forms.Button();
            this.picLanguageFlag = new System.Windows.Forms.PictureBox();
            this.lblTitle = new System.Windows.Forms.Label();
            this._lblLicenseInfo = new System.Windows.Forms.Label();
            this.lnkWebsite = new System.Windows.Forms.LinkLabel();
            this.lblHeaderSep = new System.Windows.Forms.Label();
            this.lnkSupport = new System.Windows.Forms.LinkLabel();
            this.panelControl = new System.Windows.Forms.Panel();
            this.btnRun = new System.Windows.Forms.Button();
            this.btnStop = new System.Windows.Forms.Button();
            this.btnTest = new System.Windows.Forms.Button();
            this.btnRetryErrors = new System.Windows.Forms.Button();
            this.lblMappingStatus = new System.Windows.Forms.Label();
            this.btnSetupMapping = new System.Windows.Forms.Button();
            this.numEndRow = new System.Windows.Forms.NumericUpDown();
            this.numStartRow = new System.Windows.Forms.NumericUpDown();
            this.lblTo = new System.Windows.Forms.Label();
            this.lblFrom = new System.Windows.Forms.Label();
            this.btnLoadVBS = new System.Windows.Forms.Button();
            this.btnSaveVBS = new System.Windows.Forms.Button();
            this.btnClearVBS = new System.Windows.Forms.Button();
            this.btnLoadProject = new System.Windows.Forms.Button();
            this.btnSaveProject = new System.Windows.Forms.Button();
            this.lblSAPStatus = new System.Windows.Forms.Label();
            this.btnConnect = new System.Windows.Forms.Button();
            this.panelLog = new System.Windows.Forms.Panel();
            this.groupLog = new System.Windows.Forms.GroupBox();
            this.txtLog = new System.Windows.Forms.TextBox();
            this.tabControl.SuspendLayout();
            this.tabPageProcess.SuspendLayout();
            this.tabPageRecord.SuspendLayout();
            this.panelRecord.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.groupActions.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvActions)).BeginInit();
            this.panelActionsButtons.SuspendLayout();
            this.groupExcel.SuspendLayout();
            this.panelExcelButtons.SuspendLayout();
            this.panelTop.SuspendLayout();
            this.panelControl.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numEndRow)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numStartRow)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picLanguageFlag)).BeginInit();
            this.panelLog.SuspendLayout();
            this.groupLog.SuspendLayout();
            this.SuspendLayout();

            // tabControl
            this.tabControl.Controls.Add(this.tabPageProcess);
            this.tabControl.Controls.Add(this.tabPageRecord);
            this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Bold);
            this.tabControl.Location = new System.Drawing.Point(0, 136);
            this.tabControl.Name = "tabControl";
            this.tabControl.Padding = new System.Drawing.Point(20, 6);
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(1400, 454);
            this.tabControl.SizeMode = System.Windows.Forms.TabSizeMode.FillToRight;
            this.tabControl.TabIndex = 0;
            this.tabControl.DrawMode = System.Windows.Forms.TabDrawMode.OwnerDrawFixed;
            this.tabControl.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.tabControl_DrawItem);
            this.tabControl.SelectedIndexChanged += new System.EventHandler(this.tabControl_SelectedIndexChanged);

            // tabPageProcess
            this.tabPageProcess.Controls.Add(this.splitContainer1);
            this.tabPageProcess.Location = new System.Drawing.Point(4, 22);
            this.tabPageProcess.Name = "tabPageProcess";
            this.tabPageProcess.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageProcess.Size = new System.Drawing.Size(1392, 424);
            this.tabPageProcess.TabIndex = 0;
            this.tabPageProcess.Text = "  📋 Обработка  ";
            this.tabPageProcess.UseVisualStyleBackColor = true;
            this.tabPageProcess.BackColor = System.Drawing.Color.FromArgb(235, 242, 252);

            // tabPageRecord
            this.tabPageRecord.Controls.Add(this.panelRecord);
            this.tabPageRecord.Location = new System.Drawing.Point(4, 22);
            this.tabPageRecord.Name = "tabPageRecord";
            this.tabPageRecord.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageRecord.Size = new System.Drawing.Size(1392, 424);
            this.tabPageRecord.TabIndex = 1;
            this.tabPageRecord.Text = "  ⏺ Запись VBS  ";
            this.tabPageRecord.UseVisualStyleBackColor = true;
            this.tabPageRecord.BackColor = System.Drawing.Color.FromArgb(252, 248, 240);

            // panelRecord
            this.panelRecord.Controls.Add(this.lblRecordTransaction);
            this.panelRecord.Controls.Add(this.txtRecordTransaction);
            this.panelRecord.Controls.Add(this.btnStartRecordingTab);
            this.panelRecord.Controls.Add(this.btnStopRecording);
            this.panelRecord.Controls.Add(this.btnRecordWithTracker);
            this.panelRecord.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelRecord.Location = new System.Drawing.Point(3, 3);
            this.panelRecord.Name = "panelRecord";
            this.panelRecord.Padding = new System.Windows.Forms.Padding(15);
            this.panelRecord.Size = new System.Drawing.Size(1386, 418);
            this.panelRecord.TabIndex = 0;

            // lblRecordTransaction
            this.lblRecordTransaction.AutoSize = true;
            this.lblRecordTransaction.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
            this.lblRecordTransaction.Location = new System.Drawing.Point(18, 25);
            this.lblRecordTransaction.Name = "lblRecordTransaction";
            this.lblRecordTransaction.Size = new System.Drawing.Size(280, 17);
            this.lblRecordTransaction.TabIndex = 0;
            this.lblRecordTransaction.Text = "Транзакция (только латиница, англ.):";

            // txtRecordTransaction
            this.txtRecordTransaction.Font = new System.Drawing.Font("Consolas", 11F);
            this.txtRecordTransaction.Location = new System.Drawing.Point(21, 48);
            this.txtRecordTransaction.MaxLength = 20;
            this.txtRecordTransaction.Name = "txtRecordTransaction";
            this.txtRecordTransaction.Size = new System.Drawing.Size(195, 24);
            this.txtRecordTransaction.TabIndex = 1;
            this.txtRecordTransaction.Text = "";

            // btnStartRecordingTab (скрыта)
            this.btnStartRecordingTab.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
            this.btnStartRecordingTab.Location = new System.Drawing.Point(21, 90);
            this.btnStartRecordingTab.Name = "btnStartRecordingTab";
            this.btnStartRecordingTab.Size = new System.Drawing.Size(180, 35);
            this.btnStartRecordingTab.TabIndex = 2;
            this.btnStartRecordingTab.Text = "⏺ Начать запись";
            this.btnStartRecordingTab.UseVisualStyleBackColor = true;
            this.btnStartRecordingTab.Visible = false;
            this.btnStartRecordingTab.Click += new System.EventHandler(this.btnStartRecordingTab_Click);

            // btnStopRecording
            this.btnStopRecording.BackColor = System.Drawing.Color.FromArgb(220, 53, 69);
            this.btnStopRecording.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnStopRecording.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.5F);
            this.btnStopRecording.ForeColor = System.Drawing.Color.White;
            this.btnStopRecording.Location = new System.Drawing.Point(428, 46);
            this.btnStopRecording.Name = "btnStopRecording";
            this.btnStopRecording.Size = new System.Drawing.Size(160, 28);
            this.btnStopRecording.TabIndex = 5;
            this.btnStopRecording.Text = "■ Stop recording";
            this.btnStopRecording.UseVisualStyleBackColor = false;
            this.btnStopRecording.Click += new System.EventHandler(this.btnStopRecording_Click);

            // btnRecordWithTracker
            this.btnRecordWithTracker.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.5F);
            this.btnRecordWithTracker.Location = new System.Drawing.Point(222, 46);
            this.btnRecordWithTracker.Name = "btnRecordWithTracker";
            this.btnRecordWithTracker.Size = new System.Drawing.Size(200, 28);
            this.btnRecordWithTracker.TabIndex = 4;
            this.btnRecordWithTracker.Text = "📹 Начать запись VBS";
            this.btnRecordWithTracker.UseVisualStyleBackColor = true;
            this.btnRecordWithTracker.Click += new System.EventHandler(this.btnRecordWithTracker_Click);

            // splitContainer1
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(3, 3);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Panel1.Controls.Add(this.groupActions);
            this.splitContainer1.Panel1MinSize = 400;
            this.splitContainer1.Panel2.Controls.Add(this.groupExcel);
            this.splitContainer1.Panel2MinSize = 400;
            this.splitContainer1.Size = new System.Drawing.Size(1400, 450);
            this.splitContainer1.SplitterDistance = 700;
            this.splitContainer1.TabIndex = 0;

            // groupActions
            this.groupActions.BackColor = System.Drawing.Color.White;
            this.groupActions.Controls.Add(this.dgvActions);
            this.groupActions.Controls.Add(this.panelActionsButtons);
            this.groupActions.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupActions.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.groupActions.Location = new System.Drawing.Point(0, 0);
            this.groupActions.Name = "groupActions";
            this.groupActions.Padding = new System.Windows.Forms.Padding(8);
            this.groupActions.Size = new System.Drawing.Size(700, 450);
            this.groupActions.TabIndex = 0;
            this.groupActions.TabStop = false;
            this.groupActions.Text = "📋 Действия (✓=выполнить, 🔒=по умолчанию)";

            // dgvActions
            this.dgvActions.AllowUserToAddRows = false;
            this.dgvActions.AllowUserToDeleteRows = false;
            this.dgvActions.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvActions.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colEnabled, this.colUseDefault, this.colNumber, this.colType, this.colElementId, this.colValue, this.colExcelColumn, this.colAddToExcel});
            this.dgvActions.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dgvActions.Location = new System.Drawing.Point(8, 53);
            this.dgvActions.Name = "dgvActions";
            this.dgvActions.Size = new System.Drawing.Size(684, 389);
            this.dgvActions.TabIndex = 1;
            this.dgvActions.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvActions_CellContentClick);
            this.dgvActions.CellValueChanged += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvActions_CellValueChanged);
            // colEnabled
            this.colEnabled.HeaderText = "✓";
            this.colEnabled.Name = "colEnabled";
            this.colEnabled.Width = 40;
            // colUseDefault
            this.colUseDefault.HeaderText = "🔒";
            this.colUseDefault.Name = "colUseDefault";
            this.colUseDefault.Width = 40;
            // colNumber
            this.colNumber.HeaderText = "№";
            this.colNumber.Name = "colNumber";
            this.colNumber.ReadOnly = true;
            this.colNumber.Width = 50;
            // colType
            this.colType.HeaderText = "Тип";
            this.colType.Name = "colType";
            this.colType.ReadOnly = true;
            this.colType.Width = 100;
            // colElementId
            this.colElementId.HeaderText = "ID элемента";
            this.colElementId.Name = "colElementId";
            this.colElementId.ReadOnly = true;
            this.colElementId.Width = 250;
            // colValue
            this.colValue.HeaderText = "Значение";
            this.colValue.Name = "colValue";
            this.colValue.ReadOnly = false;
            this.colValue.Width = 150;
            // colExcelColumn
            this.colExcelColumn.HeaderText = "Excel";
            this.colExcelColumn.Name = "colExcelColumn";
            this.colExcelColumn.ReadOnly = true;
            this.colExcelColumn.Width = 120;
            // colAddToExcel
            this.colAddToExcel.HeaderText = "";
            this.colAddToExcel.Name = "colAddToExcel";
            this.colAddToExcel.Width = 100;

            // panelActionsButtons
            this.panelActionsButtons.Controls.Add(this.btnRemoveAutoMapping);
            this.panelActionsButtons.Controls.Add(this.btnAutoMapping);
            this.panelActionsButtons.Controls.Add(this.chkExpertMode);
            this.panelActionsButtons.Controls.Add(this.lblControl);
            this.panelActionsButtons.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelActionsButtons.Location = new System.Drawing.Point(8, 21);
            this.panelActionsButtons.Name = "panelActionsButtons";
            this.panelActionsButtons.Size = new System.Drawing.Size(684, 40);
            this.panelActionsButtons.TabIndex = 0;
            // lblControl
            this.lblControl.AutoSize = true;
            this.lblControl.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold);
            this.lblControl.Location = new System.Drawing.Point(5, 7);
            this.lblControl.Name = "lblControl";
            this.lblControl.Size = new System.Drawing.Size(82, 15);
            this.lblControl.TabIndex = 0;
            this.lblControl.Text = "Управление:";
            // chkExpertMode
            this.chkExpertMode.AutoSize = true;
            this.chkExpertMode.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F);
            this.chkExpertMode.Location = new System.Drawing.Point(93, 6);
            this.chkExpertMode.Name = "chkExpertMode";
            this.chkExpertMode.Size = new System.Drawing.Size(130, 19);
            this.chkExpertMode.TabIndex = 1;
            this.chkExpertMode.Text = "Экспертный режим";
            this.chkExpertMode.UseVisualStyleBackColor = true;
            this.chkExpertMode.CheckedChanged += new System.EventHandler(this.chkExpertMode_CheckedChanged);
            // btnAutoMapping
            this.btnAutoMapping.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F);
            this.btnAutoMapping.Location = new System.Drawing.Point(229, 6);
            this.btnAutoMapping.Name = "btnAutoMapping";
            this.btnAutoMapping.Size = new System.Drawing.Size(130, 28);
            this.btnAutoMapping.TabIndex = 2;
            this.btnAutoMapping.Text = "Автомаппинг";
            this.btnAutoMapping.UseVisualStyleBackColor = true;
            this.btnAutoMapping.Click += new System.EventHandler(this.btnAutoMapping_Click);
            // btnRemoveAutoMapping
            this.btnRemoveAutoMapping.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F);
            this.btnRemoveAutoMapping.Location = new System.Drawing.Point(365, 6);
            this.btnRemoveAutoMapping.Name = "btnRemoveAutoMapping";
            this.btnRemoveAutoMapping.Size = new System.Drawing.Size(185, 28);
            this.btnRemoveAutoMapping.TabIndex = 3;
            this.btnRemoveAutoMapping.Text = "Убрать автомаппинг";
            this.btnRemoveAutoMapping.UseVisualStyleBackColor = true;
            this.btnRemoveAutoMapping.Click += new System.EventHandler(this.btnRemoveAutoMapping_Click);

            // groupExcel
            this.groupExcel.BackColor = System.Drawing.Color.White;
            this.groupExcel.Controls.Add(this.oleExcelHost);
            this.groupExcel.Controls.Add(this.panelExcelButtons);
            this.groupExcel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupExcel.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.groupExcel.Location = new System.Drawing.Point(0, 0);
            this.groupExcel.Name = "groupExcel";
            this.groupExcel.Padding = new System.Windows.Forms.Padding(8);
            this.groupExcel.Size = new System.Drawing.Size(696, 450);
            this.groupExcel.TabIndex = 0;
            this.groupExcel.TabStop = false;
            this.groupExcel.Text = "📊 Таблица данных (редактируется прямо здесь!)";

            // oleExcelHost
            this.oleExcelHost.Dock = System.Windows.Forms.DockStyle.Fill;
            this.oleExcelHost.Location = new System.Drawing.Point(8, 55);
            this.oleExcelHost.Name = "oleExcelHost";
            this.oleExcelHost.Size = new System.Drawing.Size(680, 387);
            this.oleExcelHost.TabIndex = 1;

            // panelExcelButtons
            this.panelExcelButtons.Controls.Add(this.btnSearchData);
            this.panelExcelButtons.Controls.Add(this.btnDeleteRows);
            this.panelExcelButtons.Controls.Add(this.btnSaveExcel);
            this.panelExcelButtons.Controls.Add(this.btnClearTable);
            this.panelExcelButtons.Controls.Add(this.lblEditInTable);
            this.panelExcelButtons.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelExcelButtons.Location = new System.Drawing.Point(8, 21);
            this.panelExcelButtons.Name = "panelExcelButtons";
            this.panelExcelButtons.Size = new System.Drawing.Size(680, 34);
            this.panelExcelButtons.TabIndex = 0;
            // btnSaveExcel
            this.btnSaveExcel.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.btnSaveExcel.Location = new System.Drawing.Point(8, 3);
            this.btnSaveExcel.Name = "btnSaveExcel";
            this.btnSaveExcel.Size = new System.Drawing.Size(105, 26);
            this.btnSaveExcel.TabIndex = 2;
            this.btnSaveExcel.Text = "💾 Сохранить";
            this.btnSaveExcel.UseVisualStyleBackColor = true;
            this.btnSaveExcel.Click += new System.EventHandler(this.btnSaveExcel_Click);
            // btnClearTable
            this.btnClearTable.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F);
            this.btnClearTable.Location = new System.Drawing.Point(119, 3);
            this.btnClearTable.Name = "btnClearTable";
            this.btnClearTable.Size = new System.Drawing.Size(95, 26);
            this.btnClearTable.TabIndex = 3;
            this.btnClearTable.Text = "🗑 Очистить";
            this.btnClearTable.UseVisualStyleBackColor = true;
            this.btnClearTable.Click += new System.EventHandler(this.btnClearTable_Click);
            // btnDeleteRows
            this.btnDeleteRows.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F);
            this.btnDeleteRows.Location = new System.Drawing.Point(220, 3);
            this.btnDeleteRows.Name = "btnDeleteRows";
            this.btnDeleteRows.Size = new System.Drawing.Size(90, 26);
            this.btnDeleteRows.TabIndex = 5;
            this.btnDeleteRows.Text = "✖ Удалить";
            this.btnDeleteRows.UseVisualStyleBackColor = true;
            this.btnDeleteRows.Click += new System.EventHandler(this.btnDeleteRows_Click);
            // btnSearchData
            this.btnSearchData.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F);
            this.btnSearchData.Location = new System.Drawing.Point(316, 3);
            this.btnSearchData.Name = "btnSearchData";
            this.btnSearchData.Size = new System.Drawing.Size(88, 26);
            this.btnSearchData.TabIndex = 4;
            this.btnSearchData.Text = "🔍 Поиск";
            this.btnSearchData.UseVisualStyleBackColor = true;
            this.btnSearchData.Click += new System.EventHandler(this.btnSearchData_Click);
            // lblEditInTable
            this.lblEditInTable.AutoSize = true;
            this.lblEditInTable.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold);
            this.lblEditInTable.Name = "lblEditInTable";
            this.lblEditInTable.Size = new System.Drawing.Size(300, 15);
            this.lblEditInTable.TabIndex = 0;
            this.lblEditInTable.Text = "← Строки подставляются в действия по маппингу.";
            this.lblEditInTable.Location = new System.Drawing.Point(410, 8);

            // panelTop
            this.panelTop.BackColor = System.Drawing.Color.FromArgb(0, 102, 204);
            this.panelTop.Controls.Add(this.lnkWebsite);
            this.panelTop.Controls.Add(this.lblHeaderSep);
            this.panelTop.Controls.Add(this.lnkSupport);
            this.panelTop.Controls.Add(this._lblLicenseInfo);
            this.panelTop.Controls.Add(this.picLanguageFlag);
            this.panelTop.Controls.Add(this.btnLanguage);
            this.panelTop.Controls.Add(this.lblTitle);
            this.panelTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelTop.Location = new System.Drawing.Point(0, 0);
            this.panelTop.Name = "panelTop";
            this.panelTop.Size = new System.Drawing.Size(1400, 50);
            this.panelTop.TabIndex = 1;
            // lblTitle
            this.lblTitle.AutoSize = true;
            this.lblTitle.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold);
            this.lblTitle.ForeColor = System.Drawing.Color.White;
            this.lblTitle.Location = new System.Drawing.Point(12, 12);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(256, 26);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "🚀 SAP MASS UPLOADER - Рекордер VBS";
            // btnLanguage
            this.btnLanguage.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnLanguage.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.btnLanguage.Location = new System.Drawing.Point(1278, 12);
            this.btnLanguage.Name = "btnLanguage";
            this.btnLanguage.Size = new System.Drawing.Size(112, 24);
            this.btnLanguage.TabIndex = 1;
            this.btnLanguage.Text = "Сменить язык";
            this.btnLanguage.UseVisualStyleBackColor = true;
            this.btnLanguage.Click += new System.EventHandler(this.btnLanguage_Click);
            // picLanguageFlag
            this.picLanguageFlag.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.picLanguageFlag.BackColor = System.Drawing.Color.Transparent;
            this.picLanguageFlag.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.picLanguageFlag.Location = new System.Drawing.Point(1252, 16);
            this.picLanguageFlag.Name = "picLanguageFlag";
            this.picLanguageFlag.Size = new System.Drawing.Size(20, 14);
            this.picLanguageFlag.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.picLanguageFlag.TabIndex = 14;
            this.picLanguageFlag.TabStop = false;
            // _lblLicenseInfo
            this._lblLicenseInfo.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this._lblLicenseInfo.AutoSize = true;
            this._lblLicenseInfo.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this._lblLicenseInfo.ForeColor = System.Drawing.Color.FromArgb(160, 255, 160);
            this._lblLicenseInfo.Location = new System.Drawing.Point(900, 7);
            this._lblLicenseInfo.Name = "_lblLicenseInfo";
            this._lblLicenseInfo.Size = new System.Drawing.Size(200, 15);
            this._lblLicenseInfo.TabIndex = 12;
            this._lblLicenseInfo.Text = "License: ...";
            // lnkWebsite
            this.lnkWebsite.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.lnkWebsite.AutoSize = true;
            this.lnkWebsite.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.lnkWebsite.LinkColor = System.Drawing.Color.FromArgb(180, 215, 255);
            this.lnkWebsite.ActiveLinkColor = System.Drawing.Color.White;
            this.lnkWebsite.VisitedLinkColor = System.Drawing.Color.FromArgb(180, 215, 255);
            this.lnkWebsite.Location = new System.Drawing.Point(930, 28);
            this.lnkWebsite.Name = "lnkWebsite";
            this.lnkWebsite.Size = new System.Drawing.Size(90, 15);
            this.lnkWebsite.TabIndex = 10;
            this.lnkWebsite.Text = "uploader.example";
            this.lnkWebsite.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkWebsite_LinkClicked);
            // lblHeaderSep
            this.lblHeaderSep.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.lblHeaderSep.AutoSize = true;
            this.lblHeaderSep.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.lblHeaderSep.ForeColor = System.Drawing.Color.FromArgb(120, 170, 220);
            this.lblHeaderSep.Location = new System.Drawing.Point(1028, 28);
            this.lblHeaderSep.Name = "lblHeaderSep";
            this.lblHeaderSep.Size = new System.Drawing.Size(12, 15);
            this.lblHeaderSep.TabIndex = 13;
            this.lblHeaderSep.Text = "|";
            // lnkSupport
            this.lnkSupport.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.lnkSupport.AutoSize = true;
            this.lnkSupport.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.lnkSupport.LinkColor = System.Drawing.Color.FromArgb(180, 215, 255);
            this.lnkSupport.ActiveLinkColor = System.Drawing.Color.White;
            this.lnkSupport.VisitedLinkColor = System.Drawing.Color.FromArgb(180, 215, 255);
            this.lnkSupport.Location = new System.Drawing.Point(1045, 28);
            this.lnkSupport.Name = "lnkSupport";
            this.lnkSupport.Size = new System.Drawing.Size(150, 15);
            this.lnkSupport.TabIndex = 11;
            this.lnkSupport.Text = "support@uploader.example";
            this.lnkSupport.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkSupport_LinkClicked);

            // panelControl
            this.panelControl.BackColor = System.Drawing.Color.FromArgb(240, 248, 255);
            this.panelControl.Controls.Add(this.btnRun);
            this.panelControl.Controls.Add(this.btnStop);
            this.panelControl.Controls.Add(this.btnTest);
            this.panelControl.Controls.Add(this.btnRetryErrors);
            this.panelControl.Controls.Add(this.lblMappingStatus);
            this.panelControl.Controls.Add(this.btnSetupMapping);
            this.panelControl.Controls.Add(this.numEndRow);
            this.panelControl.Controls.Add(this.numStartRow);
            this.panelControl.Controls.Add(this.lblTo);
            this.panelControl.Controls.Add(this.lblFrom);
            this.panelControl.Controls.Add(this.btnSaveProject);
            this.panelControl.Controls.Add(this.btnLoadProject);
            this.panelControl.Controls.Add(this.btnClearVBS);
            this.panelControl.Controls.Add(this.btnSaveVBS);
            this.panelControl.Controls.Add(this.btnLoadVBS);
            this.panelControl.Controls.Add(this.lblSAPStatus);
            this.panelControl.Controls.Add(this.btnConnect);
            this.panelControl.AutoScroll = true;
            this.panelControl.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelControl.Location = new System.Drawing.Point(0, 50);
            this.panelControl.Name = "panelControl";
            this.panelControl.Padding = new System.Windows.Forms.Padding(20, 8, 10, 8);
            this.panelControl.Size = new System.Drawing.Size(1400, 86);
            this.panelControl.TabIndex = 2;

            // btnRun
            this.btnRun.BackColor = System.Drawing.Color.FromArgb(40, 167, 69);
            this.btnRun.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRun.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.btnRun.ForeColor = System.Drawing.Color.White;
            this.btnRun.Location = new System.Drawing.Point(848, 52);
            this.btnRun.Name = "btnRun";
            this.btnRun.Size = new System.Drawing.Size(145, 30);
            this.btnRun.TabIndex = 9;
            this.btnRun.Text = "▶ ЗАПУСТИТЬ";
            this.btnRun.UseVisualStyleBackColor = false;
            this.btnRun.Click += new System.EventHandler(this.btnRun_Click);
            // btnStop
            this.btnStop.BackColor = System.Drawing.Color.FromArgb(220, 53, 69);
            this.btnStop.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnStop.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold);
            this.btnStop.ForeColor = System.Drawing.Color.White;
            this.btnStop.Location = new System.Drawing.Point(998, 52);
            this.btnStop.Name = "btnStop";
            this.btnStop.Size = new System.Drawing.Size(120, 30);
            this.btnStop.TabIndex = 14;
            this.btnStop.Text = "■ Остановить";
            this.btnStop.UseVisualStyleBackColor = false;
            this.btnStop.Enabled = false;
            this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
            // btnTest
            this.btnTest.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F);
            this.btnTest.Location = new System.Drawing.Point(738, 52);
            this.btnTest.Name = "btnTest";
            this.btnTest.Size = new System.Drawing.Size(102, 28);
            this.btnTest.TabIndex = 13;
            this.btnTest.Text = "🧪 Тест (10)";
            this.btnTest.UseVisualStyleBackColor = true;
            this.btnTest.Click += new System.EventHandler(this.btnTest_Click);
            // btnRetryErrors
            this.btnRetryErrors.BackColor = System.Drawing.Color.FromArgb(255, 152, 0);
            this.btnRetryErrors.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRetryErrors.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold);
            this.btnRetryErrors.ForeColor = System.Drawing.Color.White;
            this.btnRetryErrors.Location = new System.Drawing.Point(1123, 52);
            this.btnRetryErrors.Name = "btnRetryErrors";
            this.btnRetryErrors.Size = new System.Drawing.Size(240, 30);
            this.btnRetryErrors.TabIndex = 15;
            this.btnRetryErrors.Text = "🔄 Обработать ошибочные записи";
            this.btnRetryErrors.UseVisualStyleBackColor = false;
            this.btnRetryErrors.Click += new System.EventHandler(this.btnRetryErrors_Click);
            // lblMappingStatus
            this.lblMappingStatus.AutoSize = true;
            this.lblMappingStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F);
            this.lblMappingStatus.ForeColor = System.Drawing.Color.Gray;
            this.lblMappingStatus.Location = new System.Drawing.Point(578, 56);
            this.lblMappingStatus.Name = "lblMappingStatus";
            this.lblMappingStatus.Size = new System.Drawing.Size(125, 15);
            this.lblMappingStatus.TabIndex = 8;
            this.lblMappingStatus.Text = "Маппинг: не настроен";
            // btnSetupMapping
            this.btnSetupMapping.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F);
            this.btnSetupMapping.Location = new System.Drawing.Point(578, 52);
            this.btnSetupMapping.Name = "btnSetupMapping";
            this.btnSetupMapping.Size = new System.Drawing.Size(110, 26);
            this.btnSetupMapping.TabIndex = 7;
            this.btnSetupMapping.Text = "🔗 Маппинг";
            this.btnSetupMapping.UseVisualStyleBackColor = true;
            this.btnSetupMapping.Visible = false;
            this.btnSetupMapping.Click += new System.EventHandler(this.btnSetupMapping_Click);
            // numEndRow
            this.numEndRow.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F);
            this.numEndRow.Location = new System.Drawing.Point(508, 52);
            this.numEndRow.Maximum = new decimal(new int[] { 1048576, 0, 0, 0 });
            this.numEndRow.Name = "numEndRow";
            this.numEndRow.Size = new System.Drawing.Size(56, 20);
            this.numEndRow.TabIndex = 6;
            this.numEndRow.Value = new decimal(new int[] { 1048576, 0, 0, 0 });
            // numStartRow
            this.numStartRow.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F);
            this.numStartRow.Location = new System.Drawing.Point(398, 52);
            this.numStartRow.Maximum = new decimal(new int[] { 1048576, 0, 0, 0 });
            this.numStartRow.Name = "numStartRow";
            this.numStartRow.Size = new System.Drawing.Size(56, 20);
            this.numStartRow.TabIndex = 5;
            // lblTo
            this.lblTo.AutoSize = true;
            this.lblTo.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F);
            this.lblTo.Location = new System.Drawing.Point(462, 55);
            this.lblTo.Name = "lblTo";
            this.lblTo.Size = new System.Drawing.Size(26, 15);
            this.lblTo.TabIndex = 4;
            this.lblTo.Text = "По:";
            // lblFrom
            this.lblFrom.AutoSize = true;
            this.lblFrom.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F);
            this.lblFrom.Location = new System.Drawing.Point(355, 55);
            this.lblFrom.Name = "lblFrom";
            this.lblFrom.Size = new System.Drawing.Size(18, 15);
            this.lblFrom.TabIndex = 3;
            this.lblFrom.Text = "С:";
            // btnLoadVBS
            this.btnLoadVBS.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F);
            this.btnLoadVBS.Location = new System.Drawing.Point(258, 10);
            this.btnLoadVBS.Name = "btnLoadVBS";
            this.btnLoadVBS.Size = new System.Drawing.Size(130, 28);
            this.btnLoadVBS.TabIndex = 2;
            this.btnLoadVBS.Text = "📂 Загрузить VBS";
            this.btnLoadVBS.UseVisualStyleBackColor = true;
            this.btnLoadVBS.Click += new System.EventHandler(this.btnLoadVBS_Click);
            // btnSaveVBS
            this.btnSaveVBS.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F);
            this.btnSaveVBS.Location = new System.Drawing.Point(394, 10);
            this.btnSaveVBS.Name = "btnSaveVBS";
            this.btnSaveVBS.Size = new System.Drawing.Size(140, 28);
            this.btnSaveVBS.TabIndex = 12;
            this.btnSaveVBS.Text = "💾 Сохранить VBS";
            this.btnSaveVBS.UseVisualStyleBackColor = true;
            this.btnSaveVBS.Click += new System.EventHandler(this.btnSaveVBS_Click);
            // btnClearVBS
            this.btnClearVBS.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F);
            this.btnClearVBS.Location = new System.Drawing.Point(540, 10);
            this.btnClearVBS.Name = "btnClearVBS";
            this.btnClearVBS.Size = new System.Drawing.Size(145, 28);
            this.btnClearVBS.TabIndex = 3;
            this.btnClearVBS.Text = "🗑 Очистить VBS";
            this.btnClearVBS.UseVisualStyleBackColor = true;
            this.btnClearVBS.Click += new System.EventHandler(this.btnClearVBS_Click);
            // btnLoadProject
            this.btnLoadProject.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F);
            this.btnLoadProject.Location = new System.Drawing.Point(691, 10);
            this.btnLoadProject.Name = "btnLoadProject";
            this.btnLoadProject.Size = new System.Drawing.Size(140, 28);
            this.btnLoadProject.TabIndex = 10;
            this.btnLoadProject.Text = "📁 Загрузить проект";
            this.btnLoadProject.UseVisualStyleBackColor = true;
            this.btnLoadProject.Click += new System.EventHandler(this.btnLoadProject_Click);
            // btnSaveProject
            this.btnSaveProject.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F);
            this.btnSaveProject.Location = new System.Drawing.Point(837, 10);
            this.btnSaveProject.Name = "btnSaveProject";
            this.btnSaveProject.Size = new System.Drawing.Size(150, 28);
            this.btnSaveProject.TabIndex = 11;
            this.btnSaveProject.Text = "💾 Сохранить проект";
            this.btnSaveProject.UseVisualStyleBackColor = true;
            this.btnSaveProject.Click += new System.EventHandler(this.btnSaveProject_Click);
            // lblSAPStatus
            this.lblSAPStatus.AutoEllipsis = true;
            this.lblSAPStatus.AutoSize = false;
            this.lblSAPStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold);
            this.lblSAPStatus.ForeColor = System.Drawing.Color.Red;
            this.lblSAPStatus.Location = new System.Drawing.Point(33, 42);
            this.lblSAPStatus.Name = "lblSAPStatus";
            this.lblSAPStatus.Size = new System.Drawing.Size(218, 18);
            this.lblSAPStatus.TabIndex = 1;
            this.lblSAPStatus.Text = "❌ Не подключено";
            // btnConnect
            this.btnConnect.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F);
            this.btnConnect.Location = new System.Drawing.Point(33, 10);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new System.Drawing.Size(220, 30);
            this.btnConnect.TabIndex = 0;
            this.btnConnect.Text = "🔌 Подключиться к SAP";
            this.btnConnect.UseVisualStyleBackColor = true;
            this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);

            // panelLog
            this.panelLog.BackColor = System.Drawing.Color.Black;
            this.panelLog.Controls.Add(this.groupLog);
            this.panelLog.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelLog.Location = new System.Drawing.Point(0, 590);
            this.panelLog.Name = "panelLog";
            this.panelLog.Padding = new System.Windows.Forms.Padding(10);
            this.panelLog.Size = new System.Drawing.Size(1400, 150);
            this.panelLog.TabIndex = 3;
            // groupLog
            this.groupLog.BackColor = System.Drawing.Color.Black;
            this.groupLog.Controls.Add(this.txtLog);
            this.groupLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupLog.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.groupLog.ForeColor = System.Drawing.Color.Lime;
            this.groupLog.Location = new System.Drawing.Point(10, 10);
            this.groupLog.Name = "groupLog";
            this.groupLog.Padding = new System.Windows.Forms.Padding(8);
            this.groupLog.Size = new System.Drawing.Size(1380, 130);
            this.groupLog.TabIndex = 0;
            this.groupLog.TabStop = false;
            this.groupLog.Text = " 📋 Лог ";
            // txtLog
            this.txtLog.BackColor = System.Drawing.Color.Black;
            this.txtLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtLog.Font = new System.Drawing.Font("Consolas", 9.75F);
            this.txtLog.ForeColor = System.Drawing.Color.Lime;
            this.txtLog.Location = new System.Drawing.Point(8, 21);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtLog.Size = new System.Drawing.Size(1364, 101);
            this.txtLog.TabIndex = 0;
            // MainForm
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(240, 248, 255);
            this.ClientSize = new System.Drawing.Size(1400, 740);
            this.Controls.Add(this.tabControl);
            this.Controls.Add(this.panelLog);
            this.Controls.Add(this.panelControl);
            this.Controls.Add(this.panelTop);
            this.MinimumSize = new System.Drawing.Size(1200, 700);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SAP Mass Uploader v1.0";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.tabControl.ResumeLayout(false);
            this.tabPageProcess.ResumeLayout(false);
            this.tabPageRecord.ResumeLayout(false);
            this.panelRecord.ResumeLayout(false);
            this.panelRecord.PerformLayout();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.groupActions.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dgvActions)).EndInit();
            this.panelActionsButtons.ResumeLayout(false);
            this.panelActionsButtons.PerformLayout();
            this.groupExcel.ResumeLayout(false);
            this.panelExcelButtons.ResumeLayout(false);
            this.panelExcelButtons.PerformLayout();
            this.panelTop.ResumeLayout(false);
            this.panelTop.PerformLayout();
            this.panelControl.ResumeLayout(false);
            this.panelControl.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numEndRow)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numStartRow)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picLanguageFlag)).EndInit();
            this.panelLog.ResumeLayout(false);
            this.groupLog.ResumeLayout(false);
            this.groupLog.PerformLayout();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.TabPage tabPageRecord;
        private System.Windows.Forms.Panel panelRecord;
        private System.Windows.Forms.Button btnStopRecording;
        private System.Windows.Forms.Button btnRecordWithTracker;
        private System.Windows.Forms.Button btnStartRecordingTab;
        private System.Windows.Forms.Label lblRecordTransaction;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.GroupBox groupActions;
        private System.Windows.Forms.DataGridViewCheckBoxColumn colEnabled;
        private System.Windows.Forms.DataGridViewCheckBoxColumn colUseDefault;
        private System.Windows.Forms.DataGridViewTextBoxColumn colNumber;
        private System.Windows.Forms.DataGridViewTextBoxColumn colType;
        private System.Windows.Forms.DataGridViewTextBoxColumn colElementId;
        private System.Windows.Forms.DataGridViewTextBoxColumn colValue;
        private System.Windows.Forms.DataGridViewTextBoxColumn colExcelColumn;
        private System.Windows.Forms.DataGridViewButtonColumn colAddToExcel;
        private System.Windows.Forms.Panel panelActionsButtons;
        private System.Windows.Forms.Label lblControl;
        private System.Windows.Forms.CheckBox chkExpertMode;
        private System.Windows.Forms.Button btnAutoMapping;
        private System.Windows.Forms.Button btnRemoveAutoMapping;
        private System.Windows.Forms.GroupBox groupExcel;
        private System.Windows.Forms.Panel panelExcelButtons;
        private System.Windows.Forms.Button btnSaveExcel;
        private System.Windows.Forms.Button btnClearTable;
        private System.Windows.Forms.Button btnDeleteRows;
        private System.Windows.Forms.Button btnSearchData;
        private System.Windows.Forms.Label lblEditInTable;
        private System.Windows.Forms.Panel panelTop;
        private System.Windows.Forms.Button btnLanguage;
        private System.Windows.Forms.PictureBox picLanguageFlag;
        private System.Windows.Forms.Label lblTitle;
        private System.Windows.Forms.Label _lblLicenseInfo;
        private System.Windows.Forms.LinkLabel lnkWebsite;
        private System.Windows.Forms.Label lblHeaderSep;
        private System.Windows.Forms.LinkLabel lnkSupport;
        private System.Windows.Forms.Panel panelControl;
        private System.Windows.Forms.Button btnRun;
        private System.Windows.Forms.Button btnStop;
        private System.Windows.Forms.Button btnTest;
        private System.Windows.Forms.Button btnRetryErrors;
        private System.Windows.Forms.Button btnSetupMapping;
        private System.Windows.Forms.NumericUpDown numEndRow;
        private System.Windows.Forms.NumericUpDown numStartRow;
        private System.Windows.Forms.Label lblTo;
        private System.Windows.Forms.Label lblFrom;
        private System.Windows.Forms.Button btnLoadVBS;
        private System.Windows.Forms.Button btnSaveVBS;
        private System.Windows.Forms.Button btnClearVBS;
        private System.Windows.Forms.Button btnLoadProject;
        private System.Windows.Forms.Button btnSaveProject;
        private System.Windows.Forms.Panel panelLog;
        private System.Windows.Forms.GroupBox groupLog;
    }
}
