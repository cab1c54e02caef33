/*
 * Downloads every photo listed for one user's album from a REST API into a folder named after the
 * user's nickname and then the album. DownloadPhotos calls GetUsername and GetPhotoInfos, which
 * share one WebClient and clear its query string before each request. It then fetches each photo
 * URL in turn, reporting progress through the window's Invoke. GetPhotoInfos sets total_photos,
 * which the progress text reads, so it must run before the loop.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Xml;
using System.Windows.Forms;

namespace PhotozouDownloader
{
	class PhotozouDownloader
	{
		private struct PhotoInfo
		{
			public string title;	//写真のタイトル
			public string url;		// 写真のURL
		}

		/// <summary>
		/// Count of photo_title elements from the latest GetPhotoInfos call; used only as the
		/// denominator of the progress text.
		/// </summary>
		private int total_photos;

		/// <summary>
		/// 写真のダウンロード
		/// </summary>
		/// <param name="path">保存先のパス</param>
		/// <param name="user_id">ユーザーID</param>
		/// <param name="album_id">アルバムID</param>
		/// <param name="album_name">アルバム名</param>
		/// <param name="win">ウインドウ</param>
		public bool DownloadPhotos(string path, string user_id, string album_id, string album_name, Form1 win, string status_prefix)
		{
			win.Invoke(new MethodInvoker(delegate{win.SetStatusBarText(status_prefix + "アルバム情報を取得中……");}));
			// ToSafe is applied to both folder levels so a nickname or album name cannot add extra
			// path separators.
			string dir_username = path + "\\" + ToSafe(GetUsername(user_id));
			Directory.CreateDirectory(dir_username);
			string dir_addpath;
			if (album_name != "")
				dir_addpath = dir_username + "\\" + ToSafe(album_name);
			else
				dir_addpath = dir_username + "\\" + ToSafe(album_id);
			Directory.CreateDirectory(dir_addpath);
			List<PhotoInfo> p_infos = GetPhotoInfos(user_id, album_id);
			String filename;
			HashSet<string> used_names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			
			//ダウンロード処理
			int cnt_photo = 0;
			foreach(PhotoInfo p in p_infos)
			{
				++cnt_photo;
				// The delegate reads cnt_photo when it runs, but Invoke waits for it, so it shows
				// the current number, e.g. "写真:3/10".
				win.Invoke(new MethodInvoker(delegate{win.SetStatusBarText(status_prefix + "写真:" + cnt_photo + "/" + total_photos);}));
				
				
				// With names compared case-insensitively, a second "a.jpg" at photo 5 becomes
				// "5_a.jpg", and if that is also taken, "5_5_a.jpg".
				filename = dir_addpath + "\\" + ToSafe(p.title);
				// A name used before gets the photo's number in front.
				while (!used_names.Add(filename))
					filename = dir_addpath + "\\" + cnt_photo + "_" + Path.GetFileName(filename);

				try {
					webClient.DownloadFile(p.url, filename); // ダウンロード
				} catch (Exception ex) {
					// Failures are appended in Shift_JIS to error.txt in the user folder, one
					// block per photo ending with a blank line, and the loop moves on.
					using (StreamWriter writer = new StreamWriter(dir_username + "\\error.txt",true,System.Text.Encoding.GetEncoding("Shift_JIS")))
					{
						writer.WriteLine(ex.Message);
						writer.WriteLine(ex.StackTrace);
						writer.WriteLine("Photo:" + p.url + "\t" + filename);
						writer.WriteLine();
					}
				}
				
				//スレッド処理が終わっていたら終了
				if (ThreadStatus.Canceled)
				{
					// Cancellation is checked only after a download attempt finishes, so the
					// current file is completed first.
					break;
				}
			}
			
			// True is returned whether the loop ran to the end or was cancelled; per-photo
			// failures appear only in error.txt.
			return true;
		}
		
		//ユーザー名取得用
		private string GetUsername(string userid)
		{
			// The WebClient is shared, so without this the parameters of an earlier request would
			// be sent again.
			webClient.QueryString.Clear();
			webClient.QueryString.Add("user_id", userid); // URLのQuery文字列に追加
			byte[] binary = webClient.DownloadData(api_url + "user_info");
			string xml = Encoding.UTF8.GetString(binary);
			
			//XML解析
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			XmlNodeList nick_name_list = doc.GetElementsByTagName("nick_name");
			
			// The nickname is the text of the first nick_name element in the response.
			return nick_name_list[0].InnerText;
		}
		
		//写真情報取得用
		private List<PhotoInfo> GetPhotoInfos(string userid, string albumid)
		{
			webClient.QueryString.Clear();
			List<PhotoInfo> result = new List<PhotoInfo>();
			webClient.QueryString.Add("type", "album"); // URLのQuery文字列に追加

			webClient.QueryString.Add("album_id", albumid); // URLのQuery文字列に追加
			webClient.QueryString.Add("user_id", userid); // URLのQuery文字列に追加
			// At most 1000 photos are requested, and no further pages are fetched.
			webClient.QueryString.Add("limit", "1000"); // URLのQuery文字列に追加
			byte[] binary = webClient.DownloadData(api_url + "photo_list_public");
			string xml = Encoding.UTF8.GetString(binary); // バイナリデータを文字列に変換
			
			//XML解析
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			XmlNodeList titleList = doc.GetElementsByTagName("photo_title");
			XmlNodeList albumList = doc.GetElementsByTagName("album_id");
			XmlNodeList imageList = doc.GetElementsByTagName("original_image_url");
			
			//情報が不正だとエラー（何か見落としていそうだったので念のため）
			if (titleList.Count != albumList.Count && titleList.Count != imageList.Count)
				throw new ApplicationException("アルバム構成のエラー");
			
			total_photos = titleList.Count;
			//写真情報のリストを作成
			for(int i = 0; i < titleList.Count; ++i)
			{
				PhotoInfo info = new PhotoInfo();
				info.title = titleList[i].InnerText;
				info.url = imageList[i].InnerText;
				// The file name takes the URL's extension, e.g. title "cat" with ".../1.jpg" gives
				// "cat.jpg".
				info.title = info.title + Path.GetExtension(info.url);
				
				result.Add(info);
			}
			return result;
		}
		
		//WebClientオブジェクトの作成
		private WebClient webClient = new WebClient();
		
		//APIのURL（環境変数PHOTOZOU_API_URLで変更可）
		private string api_url = Environment.GetEnvironmentVariable("PHOTOZOU_API_URL") ?? "http://api.photozou.jp/rest/";
		
		//ファイルパス用に文字列を置き換え
		private string ToSafe(string path)
		{
			// Reserved characters become full-width look-alikes, e.g. "a/b:c" gives "a／b：c"; both
			// backslash and double quote map to ￥.
			return path.	Replace("/", "／").
							Replace("\\", "￥").
							Replace(":", "：").
							Replace("*", "＊").
							Replace("?", "？").
							Replace("\"", "￥").
							Replace("<", "＜").
							Replace(">", "＞").
							Replace("|", "｜").
							Replace("&","＆").
							Replace("~","～").
							Replace("\r"," ");
		}
	}
}
