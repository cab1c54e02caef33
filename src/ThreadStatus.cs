/*
 * One process-wide cancel flag; volatile, so each read sees the latest write.
 */
namespace PhotozouDownloader
{
	static class ThreadStatus
	{
		//キャンセルされたらtrue（UIスレッドが書き、ダウンロードスレッドが読む）
		public static volatile bool Canceled;
	}
}
