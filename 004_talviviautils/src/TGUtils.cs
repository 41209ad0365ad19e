/*
 * Inspects and rewrites HTML as plain strings with regular expressions. HtmlUtil collects image
 * sources, turns VML v:imagedata spans into plain img tags sized through GetSize and
 * GetNormalImgTag, strips control characters, inlines images as base64 JPEG and extracts the body.
 * GetLocalPathByURL sends http and https addresses to IECacheSourceManager and other schemes to
 * Uri.LocalPath. IDEHelper holds one process-wide flag that AssertConstructorDesignTime checks.
 */
#define LOG_ERROR

using System;
using System.Collections.Generic;
using System.Text;
using log4net;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Security.Cryptography;
using System.IO;
using IWshRuntimeLibrary;
using Microsoft.Win32;


namespace talvivia.utils
{
	public class HtmlUtil
	{		
		/// <summary>
		/// get image links from html content
		/// </summary>
		/// <param name="body">html content</param>
		/// <returns>image links list</returns>
		public static List<string> GetImages(string body)		
		{
			List<string> images = new List<string>();
			
			try			
			{
				string filePattern = @"<img[^>]*?src\s*=\s*[""']?([^'"">]+?)['""][^>]*?>";	
				string tagPattern = @"tag\s*=\s*[""']?([^'"">]+?)['""]";			
				// The check covers the whole body: once any v:imagedata appears, only imagedata
				// sources are collected and plain img tags are ignored.
				if( body.ToLower().Contains( @"<v:imagedata" ) )
				{
					filePattern = @"<v:imagedata[^>]*?src\s*=\s*[""']?([^'"">]+?)['""][^>]*?>";
				}
				
				MatchCollection matches = Regex.Matches( body, filePattern, RegexOptions.Singleline | RegexOptions.IgnoreCase );
				foreach( Match m in matches )
				{
					string src = m.Groups[1].Value.Trim();
					// A tag attribute inside the element overrides src: the stored path is the src
					// directory joined with the tag value.
					MatchCollection tagMatchs = Regex.Matches( m.ToString().Trim(), tagPattern, RegexOptions.Singleline | RegexOptions.IgnoreCase );
					if( tagMatchs.Count == 0 )
					{
						string prefix = string.Empty;
						// The prefix is the 12 characters before the tag's first occurrence, the
						// length of "<![if !vml]>", so fallback images inside that block are
						// skipped; a tag at index 12 reads body[0..11].
						if( body.IndexOf( m.ToString() ) > 11 )
						{
							prefix = body.Substring(body.IndexOf( m.ToString() ) - 12, 12);
						}
						if( !images.Contains( src ) && prefix.ToLower()!= @"<![if !vml]>" )
						{
							images.Add( src );
						}
					}
					else	//find bak file.
					{
						string bakFile =  Path.Combine( Path.GetDirectoryName( src ), tagMatchs[0].Groups[1].Value.Trim() );
						if( !images.Contains( bakFile ) )
						{
							images.Add( bakFile );
						}						
					}
				}
			}
			catch(Exception e)
			{
				// Any failure, including a null body, shows the exception and returns what was
				// collected so far.
				System.Windows.Forms.MessageBox.Show( e.ToString() );				
			}
			return images;
		}

		private static void GetSize( ref string w, ref string h, string src )
		{
			src = src.ToLower();
			if( src.Contains( @"style=""" ))
			{
				// Double quotes become single so the single-quoted stylePattern matches; that
				// pattern finds only styles beginning with width.
				src =  src.Replace( "\"", "'" );
			}

			const string stylePattern = @"style='width:.*?'";
			const float UI2TB = 1.342f;
			float width = 0;
			float height = 0;
			MatchCollection styleMatchs = Regex.Matches( src, stylePattern, RegexOptions.Singleline | RegexOptions.IgnoreCase );
			if( styleMatchs.Count > 0 )
			{
				// Example: style='width:100pt;height:50pt' becomes "style='width:100;height:50",
				// splits into two parts and gives w "134.20pt" and h "67.10pt".
				string style = styleMatchs[0].ToString().ToLower().Replace("\r","").Replace("\n","").Replace(" ","").Replace("pt","").TrimEnd('\'');
				string[] styleParts = style.Split(new[] {';'});

                foreach (string styleOne in styleParts)
					{
						// The first part still carries "style='", so that is stripped first; a
						// part that fails to parse leaves w or h unchanged.
						if( styleOne.Contains( "width" ) && float.TryParse( styleOne.Replace("style='","").Replace( "width:" ,"" ), NumberStyles.Float, CultureInfo.InvariantCulture, out width ) )
						{
							w = (width * UI2TB).ToString( "0.00", CultureInfo.InvariantCulture ) + "pt";
						}
						if( styleOne.Contains( "height" ) && float.TryParse( styleOne.Replace("height:", "" ), NumberStyles.Float, CultureInfo.InvariantCulture, out height ) )
						{
							h =  ( height *UI2TB ).ToString( "0.00", CultureInfo.InvariantCulture ) + "pt";
						}	
						// Callers pass empty strings, so the loop stops once both sizes are set.
						if( w != string.Empty && h != string.Empty)
							break;
					}
			}
		}

		private static string GetNormalImgTag(string width, string height, string src)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append( "<img src=\"" );
			sb.Append( src );
			sb.Append( "\" " );
			if( width != string.Empty )
			{
				sb.Append("width=\"");
				sb.Append( width );
				sb.Append("\" ");
			}
			if( height != string.Empty )
			{
				sb.Append("height=\"");
				sb.Append( height );
				sb.Append("\" ");
			}
			sb.Append( "hspace=\"0\" vspace=\"0\"" );
			sb.Append( " />" );
			return sb.ToString();
		}

		/// <summary>
		/// replace v:imagedata images tags with normal img tags.
		/// </summary>
		/// <param name="body"></param>
		/// <returns></returns>
		public static string ReplaceImageTag( string body )
		{
			// The explicitly closed form is tried first. The unclosed pattern, which also matches
			// closed tags, is used when the closed tags are fewer than the spans.
			const string imagedataPattern = @"<v:imagedata[^>]*?src\s*=\s*[""']?([^'"">]+?)['""][^>]*?></v:imagedata>";
			const string imagedataSimpleTagPattern = @"<v:imagedata[^>]*?src\s*=\s*[""']?([^'"">]+?)['""][^>]*?>";
			const string normalSrcTagPattern =  @"<img[^>]*?src\s*=\s*[""']?([^'"">]+?)['""][^>]*?>";
			const string spanImgTagPattern = @"<!\[if !vml\]><img.*?<!\[endif\]>";
			const string spanPatten = @"<span.*?<v:imagedata.*?</span>";
			string width = string.Empty ;
			string height = string.Empty;

			// Each span runs lazily from <span to the first </span> after a v:imagedata. Spans,
			// imagedata tags and fallback blocks are later paired by position.
			MatchCollection spanMatchs = Regex.Matches( body, spanPatten, RegexOptions.Singleline | RegexOptions.IgnoreCase );
			MatchCollection imageTagMatchs = Regex.Matches( body, imagedataPattern, RegexOptions.Singleline | RegexOptions.IgnoreCase );
			if( imageTagMatchs.Count < spanMatchs.Count )
			{
				imageTagMatchs = Regex.Matches( body, imagedataSimpleTagPattern, RegexOptions.Singleline | RegexOptions.IgnoreCase );
			}

			if( spanMatchs.Count > 0 )
			{
				MatchCollection spanImgTagMatchs = Regex.Matches( body, spanImgTagPattern, RegexOptions.Singleline | RegexOptions.IgnoreCase );
				
				// When each imagedata has a <![if !vml]> fallback, span i is replaced by the img
				// tag inside fallback i.
				if( spanImgTagMatchs.Count > 0 && spanImgTagMatchs.Count == imageTagMatchs.Count )
				{
					for(int i = 0; i < spanMatchs.Count; i ++ )
					{
						MatchCollection normalTagMatchs = Regex.Matches( spanImgTagMatchs[i].ToString(), normalSrcTagPattern, RegexOptions.Singleline | RegexOptions.IgnoreCase );
						if( normalTagMatchs.Count > 0 )
							body = body.Replace( spanMatchs[i].Groups[0].Value, normalTagMatchs[0].Groups[0].Value.Trim() );
					}
				}
				else
				{
					for(int i = 0; i < spanMatchs.Count; i ++ )
					{
						width = height = string.Empty;
						GetSize(ref width, ref height, spanMatchs[ i ].Groups[ 0 ].Value );
					
						// Otherwise a new img tag is built from the src of imagedata i and the
						// size found in span i's style.
						body = body.Replace( spanMatchs[ i ].Groups[0].Value, GetNormalImgTag( width, height, imageTagMatchs[i].Groups[1].Value.Trim() ) );
					}
				}
			}
		
			return body;
		}

		public static string RemoveInvalidHTMLChars(string value)
		{
			// Removes the decimal references &#0; to &#31;, except tab, line feed and carriage
			// return. The semicolon keeps "&#1;" from matching inside "&#11;", and hex or
			// zero-padded forms are left as they are.
			for (int i = 0; i < 32; i++)
			{
				if (i != 9 && i != 10 && i != 13)
				{
					value = value.Replace("&#" + i.ToString() + ";", "");
				}
			}

			//Delete the delete
			value = value.Replace("&#127;", "");


			return value;
		}

		public static string RemoveInvalidStringChars(string value)
		{
			StringBuilder sb = new StringBuilder(value.Length);
		
			// Keeps characters from 32 upward except 127, plus tab, line feed and carriage return.
			for (int i = 0; i < value.Length; i++)
			{
				if (value[i] >= 32 && value[i] !=127)
				{
					sb.Append(value[i]);
				}
				else if (value[i] == 9 || value[i] == 10 || value[i] == 13)
				{
					sb.Append(value[i]);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Gets the local file path by URL
		/// </summary>
		/// <param name="url">The URL.</param>
		/// <returns></returns>
		public static string GetLocalPathByURL(string url)
		{
			if( string.IsNullOrEmpty( url ) )
				return url;

			// A relative or malformed url makes the Uri constructor throw to the caller.
			Uri tmpURI = new Uri( url );
			if( tmpURI.Scheme.ToLower() == @"http" || tmpURI.Scheme.ToLower() == @"https" )
			{				
				return IECacheSourceManager.GetURLCacheFileName( url );
			}
			else
			{
				return tmpURI.LocalPath;
			}
		}

		/// <summary>
		/// transfer external image link to base64 stream.
		/// </summary>
		/// <param name="htmlContent"></param>
		/// <returns></returns>
		public static string GetHtmlWithImageStream(string htmlContent)
		{
			try
			{
				string imgPattern = @"<img\b[^<>]*?\bsrc[\s\t\r\n]*=[\s\t\r\n]*[""']?[\s\t\r\n]*(?<imgUrl>[^\s\t\r\n""'<>]*)[^<>]*?/?[\s\t\r\n]*>";
				Regex regImg = new Regex(imgPattern, RegexOptions.IgnoreCase);

				MatchCollection matches = regImg.Matches( htmlContent);

				foreach (Match match in matches)
				{
					// Only %20 is unescaped before src is opened as a local image file. The
					// original src text is then replaced everywhere by the data URI.
					string srcUrl = match.Groups[ "imgUrl" ].Value.Replace( @"%20", @" " );
					htmlContent = htmlContent.Replace(match.Groups["imgUrl"].Value, @"data:image/jpeg;base64," + ImageToBase64(srcUrl));
				}
			}
			catch (Exception e)
			{
				// A failure, such as a src that is not a readable image file, stops the loop;
				// earlier replacements are kept.
				Logger.Instance.Error("Error getting html with base 64 stream: "+e);
			}

			return htmlContent;
		}

		/// <summary>
		/// convert image to base64 data.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		private static string ImageToBase64(string path)
		{
			string rs = "";
			// Get the content of the image and transfer it to base64 chars
			using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(path))
			using (MemoryStream ms = new MemoryStream())
			{
				// Every image is re-encoded as JPEG, matching the image/jpeg label the caller
				// writes.
				bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
				byte[] arr = new byte[ms.Length];
				// Save leaves the position at the end, so it is reset before reading back.
				ms.Position = 0;
				ms.Read(arr, 0, (int)ms.Length);
				ms.Close();
				rs = Convert.ToBase64String(arr);
			}

			return rs;
		}

		/// <summary>
		/// get html body content.
		/// </summary>
		/// <param name="html"></param>
		/// <returns></returns>
		public static string GetHtmlContent(string html)
		{
			string b = "";
			try
			{	
				// The greedy match spans the first <body> to the last </body>. A body tag with
				// attributes does not match and gives an empty string.
				Regex reg1 = new Regex("<body>[\\s\\S]*</body>", RegexOptions.IgnoreCase);
				MatchCollection matches = reg1.Matches(html);

				// if has match
				if (matches != null && matches.Count > 0)
				{
					b = matches[0].ToString().Replace("<body>", "").Replace("</body>", "").Trim();
				}
			}
			catch (Exception e)
			{
				Logger.Instance.Error("Error getting html body content " + e);
			}
			return b;
		}
	}

	#region ConstructorHelper

	public class DesignTimeConstructorException : Exception
	{
		public DesignTimeConstructorException()
			: base("Constructor for use only with designer.")
		{

		}
	}

	/// <summary>
	///  Class to assist in managing when we're running inside the IDE and when we're not.
	/// </summary>
	public static class IDEHelper
	{
		/// <summary>
		/// Starts true, so AssertConstructorDesignTime passes until something sets DesignTime to
		/// false.
		/// </summary>
		private static bool _designTime = true;

		/// <summary>
		/// Gets or Sets if we're running in the IDE (true) or not (false).
		/// </summary>
		public static bool DesignTime
		{
			set
			{
				_designTime = value;
			}
			get
			{
				return _designTime;
			}
		}

		public static void AssertConstructorDesignTime()
		{
			if (!DesignTime)
				throw new DesignTimeConstructorException();
		}
	}

	#endregion ConstructorHelper
}
