/*
 * Polls the notifications endpoint in the background. The answer is a JSON object with a
 * 'message' string; a trimmed, non-blank message that differs from the last known one becomes the
 * last known and goes to the callback on the pool thread. A failed poll is logged and polling
 * goes on until Stop.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace dravira
{
	public class NotificationService
	{
		private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
		private readonly string url;
		private readonly TimeSpan interval;
		private readonly object stateLock = new object();
		private string lastMessage = string.Empty;
		private CancellationTokenSource pollingCts;

		public NotificationService(string url, TimeSpan interval)
		{
			this.url = url;
			this.interval = interval;
		}

		public void SeedLastMessage(string message)
		{
			lock (stateLock) lastMessage = message ?? string.Empty;
		}

		/// <summary>
		/// Replaces any running loop. A message stored as read becomes the last known first, so a
		/// message just marked read on the notifications page is not reported again.
		/// </summary>
		public void Start(Action<string> onNewMessage)
		{
			Stop();
			var lastRead = NotificationStorage.LoadLastRead();
			if (!string.IsNullOrWhiteSpace(lastRead)) SeedLastMessage(lastRead);
			var cts = new CancellationTokenSource();
			lock (stateLock) pollingCts = cts;
			var token = cts.Token;
			Task.Run(() => PollAsync(onNewMessage, token));
		}

		public void Stop()
		{
			CancellationTokenSource cts;
			lock (stateLock)
			{
				cts = pollingCts;
				pollingCts = null;
			}
			cts?.Cancel();
		}

		private async Task PollAsync(Action<string> onNewMessage, CancellationToken token)
		{
			while (!token.IsCancellationRequested)
			{
				try
				{
					var json = await http.GetStringAsync(url, token);
					using (var doc = JsonDocument.Parse(json))
					{
						string message = doc.RootElement.TryGetProperty("message", out var element) ? (element.GetString() ?? string.Empty).Trim() : string.Empty;
						bool isNew;
						lock (stateLock)
						{
							isNew = message.Length > 0 && message != lastMessage && !token.IsCancellationRequested;
							if (isNew) lastMessage = message;
						}
						if (isNew) onNewMessage?.Invoke(message);
					}
				}
				catch (OperationCanceledException) when (token.IsCancellationRequested)
				{
					break;
				}
				catch (Exception ex)
				{
					Logger.LogError(ex, "NotificationService poll");
				}
				try { await Task.Delay(interval, token); } catch (OperationCanceledException) { break; }
			}
		}
	}
}
