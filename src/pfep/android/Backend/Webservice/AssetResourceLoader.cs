/*
 * Reads files from the Android asset store, either as raw bytes or as text. When opening or
 * reading fails, both methods return the requested path itself instead of throwing: ReadRessource
 * returns it encoded as bytes and ReadText returns the string.
 */
using System;
using System.IO;
using System.Text;
using Android.Content.Res;
using protokoll.backend.Backend.Webservice;

namespace pfep.android.Backend.Webservice
{
	class AssetResourceLoader : IResourceLoader
	{
		private AssetManager Assets { get; set; }

		public AssetResourceLoader(AssetManager assets)
		{
			this.Assets = assets;
		}

		public byte[] ReadRessource(string url)
		{
			try
			{
				using Stream input = this.Assets.Open(url);
				using var ms = new MemoryStream();
				input.CopyTo(ms);
				return ms.ToArray();
			}
			catch (Exception ex)
			{
				return Encoding.Default.GetBytes(url);
			}
		}

		public string ReadText(string url)
		{
			try
			{
				using Stream input = this.Assets.Open(url);
				using var reader = new StreamReader(input);
				return reader.ReadToEnd();
			}
			catch (Exception ex)
			{
				return url;
			}
		}

	}
}
