using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using a;

namespace App.Awards {
	internal static class WebJson {
		/// <summary>
		/// One shared client, with a 15-second timeout and a fixed User-Agent set once here. Relative
		/// addresses (the account status) go to this machine.
		/// </summary>
		public static readonly HttpClient Http;

		static WebJson() {
			Http = new HttpClient {
				Timeout = TimeSpan.FromSeconds(15.0),
				BaseAddress = new Uri("http://localhost/")
			};
			Http.DefaultRequestHeaders.UserAgent.ParseAdd(Constants.fdk());
		}

		public static async Task<JsonDocument> GetJsonAsync(string url) {
			using HttpResponseMessage response = await Http.GetAsync(url);
			// A non-success status throws; the caller owns and disposes the returned document.
			response.EnsureSuccessStatusCode();
			await using Stream stream = await response.Content.ReadAsStreamAsync();
			return await JsonDocument.ParseAsync(stream);
		}
	}
}
