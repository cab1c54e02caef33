/*
 * Each test gets its own temp tree, a local API server on a free loopback port and a shown form.
 * Download types into the form, clicks the buttons and pumps messages until the download button is
 * enabled again. The tests then check the saved files, the error log and the status text.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PhotozouApi;
using Xunit;

namespace PhotozouDownloader.Tests
{
	public class DownloadTests : IDisposable
	{
		private string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private string save;
		private string album;
		private PhotozouApiServer server;
		private Form1 form = new Form1();

		public DownloadTests()
		{
			string data = Path.Combine(root, "data");
			save = Path.Combine(root, "save");
			album = Path.Combine(save, "山田：花子＊", "2001");
			Directory.CreateDirectory(save);
			Directory.CreateDirectory(Path.Combine(data, "1001", "2001"));
			File.WriteAllText(Path.Combine(data, "1001", "nick_name.txt"), "山田:花子*");
			// The two names differ only in an ASCII versus a fullwidth question mark. The server
			// lists files in ordinal order, so '?' (U+003F) comes first. Once it is made
			// fullwidth, the second name collides and is expected to be saved as "2_" plus its
			// name.
			File.WriteAllText(Path.Combine(data, "1001", "2001", "1 夕焼け?.png"), "photo1");
			File.WriteAllText(Path.Combine(data, "1001", "2001", "1 夕焼け？.png"), "photo2");
			// Port 0 lets the system pick a free port; the listener is stopped so the server can
			// bind it.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			server = new PhotozouApiServer(data, port);
			server.Start();
			Environment.SetEnvironmentVariable("PHOTOZOU_API_URL", "http://127.0.0.1:" + port + "/rest/");
			// Showing the form creates its handle, which the worker's Invoke needs.
			form.Show();
		}

		public void Dispose()
		{
			form.Dispose();
			server.Stop();
			Directory.Delete(root, true);
		}

		//ユーザーが入力してダウンロードボタンを押し、終わるまで待つ
		private void Download(string user_id, bool cancel)
		{
			form.textBoxPath.Text = save;
			form.textBoxUserId.Text = user_id;
			form.textBoxAlbumId.Text = "2001";
			form.buttonDownload.PerformClick();
			if (cancel)
				form.buttonCancel.PerformClick();
			// DoEvents lets the worker's Invoke run on this thread; without it, the loop would
			// wait the full 60 seconds.
			for(DateTime end = DateTime.Now.AddSeconds(60); !form.buttonDownload.Enabled && DateTime.Now < end; Thread.Sleep(10))
				Application.DoEvents();
		}

		[Fact]
		public void DownloadsAlbumIntoSafeNames()
		{
			Download("1001", false);
			Assert.Equal("photo1", File.ReadAllText(Path.Combine(album, "1 夕焼け？.png")));
			Assert.Equal("photo2", File.ReadAllText(Path.Combine(album, "2_1 夕焼け？.png")));
			Assert.Equal("完了", form.statusLabel.Text);
		}

		[Fact]
		public void CancelStopsAfterFirstPhoto()
		{
			Download("1001", true);
			Assert.True(File.Exists(Path.Combine(album, "1 夕焼け？.png")));
			Assert.False(File.Exists(Path.Combine(album, "2_1 夕焼け？.png")));
		}

		[Fact]
		public void FailedPhotoIsLoggedAndNextIsSaved()
		{
			// A folder at the first photo's target path makes that save fail.
			Directory.CreateDirectory(Path.Combine(album, "1 夕焼け？.png"));
			Download("1001", false);
			string log = File.ReadAllText(Path.Combine(save, "山田：花子＊", "error.txt"), Encoding.GetEncoding("Shift_JIS"));
			Assert.Contains("/photo/1001/2001/" + Uri.EscapeDataString("1 夕焼け?.png"), log);
			Assert.True(File.Exists(Path.Combine(album, "2_1 夕焼け？.png")));
		}

		[Fact]
		public void UnknownUserShowsErrorAndCreatesNothing()
		{
			Download("9999", false);
			Assert.StartsWith("Object reference not set", form.statusLabel.Text);
			Assert.Empty(Directory.GetFileSystemEntries(save));
		}
	}
}
