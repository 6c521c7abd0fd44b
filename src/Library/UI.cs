using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DorbeVex.Common
{
	public static class ApplicationSettings
	{
		/// <summary>
		/// The product's folder under the common application data folder, made when missing
		/// </summary>
		public static string CommonApplicationDataFolder =>
			Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VALSAFENOnlineBackup")).FullName;

		public static string ApplicationCaptionBranded => "VALSAFEN Online Backup";
	}
}

namespace DorbeVex.Client.Library.UI
{
	/// <summary>
	/// The product's base form
	/// </summary>
	public class VALSAFENForm : Form
	{
	}

	public static class ImageResource
	{
		public static Icon ApplicationIcon => new Icon(typeof(ImageResource).Assembly.GetManifestResourceStream("ApplicationIcon.ico"));
	}
}

namespace DorbeVex.Client.Library.UI.Tools
{
	public static class ControlExtensions
	{
		/// <summary>
		/// Runs the action on the control's thread
		/// </summary>
		public static void SafeInvoke(this Control control, Action action)
		{
			if (control.InvokeRequired)
				control.Invoke(action);
			else
				action();
		}
	}
}

namespace DorbeVex.Client.Library.UI.Controls
{
	/// <summary>
	/// A group box that draws its own frame and caption
	/// </summary>
	public class CustomDrawGroupBox : GroupBox
	{
		protected override void OnPaint(PaintEventArgs e)
		{
			Size caption = TextRenderer.MeasureText(Text, Font);
			using (var pen = new Pen(SystemColors.ControlDark))
				e.Graphics.DrawRectangle(pen, 0, caption.Height / 2, Width - 1, Height - caption.Height / 2 - 1);
			var captionArea = new Rectangle(new Point(8, 0), caption);
			using (var brush = new SolidBrush(BackColor))
				e.Graphics.FillRectangle(brush, captionArea);
			TextRenderer.DrawText(e.Graphics, Text, Font, captionArea.Location, ForeColor);
		}
	}
}
