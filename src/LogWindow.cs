/*
 * A single status form whose static methods let any thread replace the one-line status or append
 * lines to the activity log. Each call is passed to the UI thread through Invoke and does nothing
 * until a constructor has registered an instance. Closing by the user asks for confirmation, and
 * Yes sets the program's exit event.
 */
using System;
using System.Windows.Forms;
using VALSAFEN.Messaging;

public sealed class LogWindow : Form
{
	/// <summary>
	/// Each constructor call overwrites this, so static calls reach the newest window.
	/// </summary>
	static LogWindow m_singleton;
	System.ComponentModel.IContainer components;
	DorbeVex.Client.Library.UI.Controls.CustomDrawGroupBox groupBox1;
	TextBox textBoxLog;
	System.Windows.Forms.Label label1;
	DorbeVex.Client.Library.UI.Controls.CustomDrawGroupBox groupBox2;
	TextBox textBoxBuffer;
	CheckBox checkBoxVisible;
	System.Windows.Forms.Button buttonExit;

	delegate void LogTextDelegate(string text);

	public LogWindow(string initialText)
	{
		// Initialize form UI
		InitializeComponent();
		
		// Register as the singleton instance
		SetInstance(this);
		
		// Show the initial text
		AppendLog(initialText);
		// Checked starts false, so this raises CheckedChanged and passes true to
		// Program.SetIgnoreLastMessages.
		checkBoxVisible.Checked = true;
	}

	public static LogWindow GetInstance()
	{
		return m_singleton;
	}

	static void SetInstance(LogWindow form)
	{
		m_singleton = form;
	}

	public static void AppendLog(string text)
	{
		if (GetInstance() != null)
		{
			if (GetInstance().InvokeRequired)
			{
				// Invoke blocks the caller until the UI thread reruns AppendLog with the same
				// text, which then takes the direct path.
				GetInstance().Invoke(new LogTextDelegate(AppendLog), new object[]{text});
				return;
			}
			
			GetInstance().textBoxBuffer.AppendText(text);
			GetInstance().textBoxBuffer.AppendText(Environment.NewLine);
			// Putting the caret at the end makes ScrollToCaret show the newest line.
			GetInstance().textBoxBuffer.SelectionStart = GetInstance().textBoxBuffer.TextLength;
			GetInstance().textBoxBuffer.ScrollToCaret();
		}
	}

    public static void SetValue(string text)
    {
		if (GetInstance() != null)
		{
			if (GetInstance().InvokeRequired)
			{
				GetInstance().Invoke(new LogTextDelegate(SetValue), new object[] { text });
				return;
			}

			GetInstance().textBoxLog.Text = text;
		}
    }

	/// <summary>
	/// The handler calls CheckForMessages with null, then closes the window, which asks whether to
	/// exit the program.
	/// </summary>
	void buttonExit_Click(object sender, EventArgs e)
	{
		Program.CheckForMessages(null);
		Close();
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	void InitializeComponent()
	{
        this.groupBox1 = new DorbeVex.Client.Library.UI.Controls.CustomDrawGroupBox();
        this.buttonExit = new System.Windows.Forms.Button();
        this.checkBoxVisible = new System.Windows.Forms.CheckBox();
        this.textBoxLog = new System.Windows.Forms.TextBox();
        this.label1 = new System.Windows.Forms.Label();
        this.groupBox2 = new DorbeVex.Client.Library.UI.Controls.CustomDrawGroupBox();
        this.textBoxBuffer = new System.Windows.Forms.TextBox();
        this.groupBox1.SuspendLayout();
        this.groupBox2.SuspendLayout();
        this.SuspendLayout();
        // 
        // groupBox1
        // 
        this.groupBox1.Controls.Add(this.buttonExit);
        this.groupBox1.Controls.Add(this.checkBoxVisible);
        this.groupBox1.Controls.Add(this.textBoxLog);
        this.groupBox1.Controls.Add(this.label1);
        this.groupBox1.Dock = System.Windows.Forms.DockStyle.Top;
        this.groupBox1.Location = new System.Drawing.Point(9, 9);
        this.groupBox1.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
        this.groupBox1.Name = "groupBox1";
        this.groupBox1.Padding = new System.Windows.Forms.Padding(3, 4, 3, 4);
        this.groupBox1.Size = new System.Drawing.Size(897, 83);
        this.groupBox1.TabIndex = 0;
        this.groupBox1.TabStop = false;
        this.groupBox1.Text = "Application Status";
        // 
        // buttonExit
        // 
        this.buttonExit.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.buttonExit.Location = new System.Drawing.Point(428, 23);
        this.buttonExit.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
        this.buttonExit.Name = "buttonExit";
        this.buttonExit.Size = new System.Drawing.Size(133, 38);
        this.buttonExit.TabIndex = 3;
        this.buttonExit.Text = "EXIT PROGRAM";
        this.buttonExit.UseVisualStyleBackColor = true;
        this.buttonExit.Click += new System.EventHandler(this.buttonExit_Click);
        // 
        // checkBoxVisible
        // 
        this.checkBoxVisible.AutoSize = true;
        this.checkBoxVisible.Location = new System.Drawing.Point(79, 54);
        this.checkBoxVisible.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
        this.checkBoxVisible.Name = "checkBoxVisible";
        this.checkBoxVisible.Size = new System.Drawing.Size(148, 19);
        this.checkBoxVisible.TabIndex = 2;
        this.checkBoxVisible.Text = "Keep Window Visible";
        this.checkBoxVisible.UseVisualStyleBackColor = true;
        this.checkBoxVisible.CheckedChanged += new System.EventHandler((sender, e) => {
            Program.SetIgnoreLastMessages(checkBoxVisible.Checked);
            Program.GetLog().Debug(string.Format("checkBoxVisible.CheckedChanged {0}", checkBoxVisible.Checked));
        });
        // 
        // textBoxLog
        // 
        this.textBoxLog.Location = new System.Drawing.Point(79, 23);
        this.textBoxLog.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
        this.textBoxLog.Name = "textBoxLog";
        this.textBoxLog.ReadOnly = true;
        this.textBoxLog.Size = new System.Drawing.Size(324, 23);
        this.textBoxLog.TabIndex = 1;
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(7, 26);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(66, 15);
        this.label1.TabIndex = 0;
        this.label1.Text = "Status Last";
        // 
        // groupBox2
        // 
        this.groupBox2.Controls.Add(this.textBoxBuffer);
        this.groupBox2.Dock = System.Windows.Forms.DockStyle.Fill;
        this.groupBox2.Location = new System.Drawing.Point(9, 92);
        this.groupBox2.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
        this.groupBox2.Name = "groupBox2";
        this.groupBox2.Padding = new System.Windows.Forms.Padding(6, 3, 6, 6);
        this.groupBox2.Size = new System.Drawing.Size(897, 604);
        this.groupBox2.TabIndex = 1;
        this.groupBox2.TabStop = false;
        this.groupBox2.Text = "Activity Log";
        // 
        // textBoxBuffer
        // 
        this.textBoxBuffer.Dock = System.Windows.Forms.DockStyle.Fill;
        this.textBoxBuffer.Location = new System.Drawing.Point(6, 19);
        this.textBoxBuffer.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
        this.textBoxBuffer.Multiline = true;
        this.textBoxBuffer.Name = "textBoxBuffer";
        this.textBoxBuffer.ScrollBars = System.Windows.Forms.ScrollBars.Both;
        this.textBoxBuffer.Size = new System.Drawing.Size(885, 579);
        this.textBoxBuffer.TabIndex = 1;
        this.textBoxBuffer.WordWrap = false;
        // 
        // LogWindow
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(915, 705);
        this.Controls.Add(this.groupBox2);
        this.Controls.Add(this.groupBox1);
        this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
        this.Name = "LogForm";
        this.Padding = new System.Windows.Forms.Padding(9);
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Text = "Backup Messaging Window";
        this.FormClosing += new System.Windows.Forms.FormClosingEventHandler((sender, e) => {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                if (MessageBox.Show(this, @"Exit messaging program?", @"Confirm Exit", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                {
                    Program.exitEvent.Set();
                    Application.Exit();
                }
                else
                    e.Cancel = true;
            }
        });
        this.groupBox1.ResumeLayout(false);
        this.groupBox1.PerformLayout();
        this.groupBox2.ResumeLayout(false);
        this.groupBox2.PerformLayout();
        this.ResumeLayout(false);
	}
}
