/*
 * Collects the save folder, user ID, album ID and album name, and runs the download on a
 * thread-pool thread. The download button stays disabled until the worker posts its result back
 * through Invoke. Cancel only sets the shared ThreadStatus.Canceled flag, and each new start
 * clears it.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PhotozouDownloader
{
	public class Form1 : Form
	{
		internal TextBox textBoxPath = new TextBox();
		internal TextBox textBoxUserId = new TextBox();
		internal TextBox textBoxAlbumId = new TextBox();
		internal TextBox textBoxAlbumName = new TextBox();
		internal Button buttonDownload = new Button();
		internal Button buttonCancel = new Button();
		internal ToolStripStatusLabel statusLabel = new ToolStripStatusLabel();

		public Form1()
		{
			Text = "PhotozouDownloader";
			ClientSize = new Size(420, 190);
			//ラベルと入力欄
			string[] labels = {"保存先", "ユーザーID", "アルバムID", "アルバム名"};
			TextBox[] boxes = {textBoxPath, textBoxUserId, textBoxAlbumId, textBoxAlbumName};
			for(int i = 0; i < boxes.Length; ++i)
			{
				Controls.Add(new Label(){Text = labels[i], Location = new Point(10, 13 + i * 28), AutoSize = true});
				boxes[i].SetBounds(110, 10 + i * 28, 300, 20);
				Controls.Add(boxes[i]);
			}
			buttonDownload.Text = "ダウンロード";
			buttonDownload.SetBounds(110, 124, 100, 25);
			buttonDownload.Click += ButtonDownload_Click;
			buttonCancel.Text = "キャンセル";
			buttonCancel.SetBounds(220, 124, 100, 25);
			// Cancel is never disabled and only raises the flag; the worker notices it at its own
			// pace.
			buttonCancel.Click += delegate{ThreadStatus.Canceled = true;};
			StatusStrip status_strip = new StatusStrip();
			status_strip.Items.Add(statusLabel);
			Controls.AddRange(new Control[]{buttonDownload, buttonCancel, status_strip});
		}

		//ステータスバーの表示
		public void SetStatusBarText(string text)
		{
			statusLabel.Text = text;
		}

		//ダウンロードボタン
		private void ButtonDownload_Click(object sender, EventArgs e)
		{
			// Cleared first, or a Cancel from an earlier run would make this one report as
			// canceled.
			ThreadStatus.Canceled = false;
			buttonDownload.Enabled = false;
			// Read here on the UI thread; the worker only uses these copies.
			string path = textBoxPath.Text;
			string user_id = textBoxUserId.Text;
			string album_id = textBoxAlbumId.Text;
			string album_name = textBoxAlbumName.Text;
			ThreadPool.QueueUserWorkItem(delegate
			{
				string result;
				try
				{
					new PhotozouDownloader().DownloadPhotos(path, user_id, album_id, album_name, this, "");
					// A run that ends after Cancel was clicked still reports as canceled.
					result = ThreadStatus.Canceled ? "キャンセルしました" : "完了";
				}
				catch (Exception ex)
				{
					result = ex.Message;
				}
				// Invoke runs this on the UI thread and blocks the worker until the text is set
				// and the button is enabled again.
				Invoke(new MethodInvoker(delegate{SetStatusBarText(result); buttonDownload.Enabled = true;}));
			});
		}
	}
}
