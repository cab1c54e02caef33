// Stand-in for the Photozou REST API (user_info, photo_list_public) and its photo files, on
// 127.0.0.1, served from a data folder: <data>/<user_id>/nick_name.txt, <data>/<user_id>/<album_id>/<photos>.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace PhotozouApi
{
	public class PhotozouApiServer
	{
		private HttpListener listener = new HttpListener();
		private string data;
		private string prefix;

		public PhotozouApiServer(string data_dir, int port)
		{
			data = data_dir;
			prefix = "http://127.0.0.1:" + port + "/";
			listener.Prefixes.Add(prefix);
		}

		public void Start()
		{
			listener.Start();
			listener.BeginGetContext(OnRequest, null);
		}

		public void Stop()
		{
			listener.Close();
		}

		private void OnRequest(IAsyncResult ar)
		{
			HttpListenerContext ctx;
			try
			{
				ctx = listener.EndGetContext(ar);
				listener.BeginGetContext(OnRequest, null);
			}
			catch (Exception)
			{
				return;
			}
			byte[] body;
			try
			{
				body = Answer(ctx);
			}
			catch (Exception ex)
			{
				ctx.Response.StatusCode = 500;
				body = Encoding.UTF8.GetBytes(ex.Message);
			}
			ctx.Response.OutputStream.Write(body, 0, body.Length);
			ctx.Response.Close();
		}

		private byte[] Answer(HttpListenerContext ctx)
		{
			string path = Uri.UnescapeDataString(ctx.Request.RawUrl.Split('?')[0]);
			if (path.StartsWith("/photo/"))
			{
				string file = Path.Combine(data, path.Substring(7));
				if (File.Exists(file))
					return File.ReadAllBytes(file);
				ctx.Response.StatusCode = 404;
				return new byte[0];
			}
			string user_id = ctx.Request.QueryString["user_id"] ?? "";
			string album_id = ctx.Request.QueryString["album_id"] ?? "";
			string user_dir = Path.Combine(data, user_id);
			string album_dir = Path.Combine(user_dir, album_id);
			XElement info = new XElement("info");
			bool ok = user_id != "" && Directory.Exists(user_dir);
			if (ok && path == "/rest/user_info")
				info.Add(new XElement("nick_name", File.ReadAllText(Path.Combine(user_dir, "nick_name.txt")).Trim()));
			else if (ok && path == "/rest/photo_list_public" && album_id != "" && Directory.Exists(album_dir))
				foreach(string file in Directory.GetFiles(album_dir).OrderBy(f => f, StringComparer.Ordinal).Take(int.Parse(ctx.Request.QueryString["limit"])))
					info.Add(new XElement("photo",
						new XElement("album_id", album_id),
						new XElement("photo_title", Path.GetFileNameWithoutExtension(file)),
						new XElement("original_image_url", prefix + "photo/" + user_id + "/" + album_id + "/" + Uri.EscapeDataString(Path.GetFileName(file)))));
			return Encoding.UTF8.GetBytes(new XElement("rsp", info).ToString());
		}

		static void Main(string[] args)
		{
			new PhotozouApiServer(args[0], int.Parse(args[1])).Start();
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
