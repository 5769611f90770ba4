using System;
using System.Collections.Generic;
using System.Configuration;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using WDHttpHelper;
using WDLog;
using WDTransport.Factories;
using WDTransport.Functions;
using WDTransport.Helpers;
using System.Runtime.Serialization;
using WDTransportDropbox.Factories;
using System.Threading.Tasks;
using System.Threading;

namespace WDTransportDropbox.Functions
{
	#region Data Structures
	/// <summary>
	/// Mirrors one JSON entry of a search result. Sizes stay strings because "size" is a
	/// human-readable text and "bytes" is not parsed here.
	/// </summary>
	[DataContract()]
	public class SearchInfoItem
	{
		/// <summary>
		/// Hash of current revision of Metadata
		/// </summary>
		[DataMember(Name = "revision")]
		public string Revision { get; set; }
		/// <summary>
		/// Revision Id
		/// </summary>
		[DataMember(Name = "rev")]
		public string Rev { get; set; }
		[DataMember(Name = "thumb_exists")]
		public bool ThumbExists { get; set; }
		/// <summary>
		/// size in Bytes
		/// </summary>
		[DataMember(Name = "bytes")]
		public string Bytes { get; set; }
		/// <summary>
		/// Modified Time String
		/// </summary>
		[DataMember(Name = "modified")]
		public string Modified { get; set; }
		/// <summary>
		/// Path, including filename and excluding base/root folder.
		/// </summary>
		[DataMember(Name = "path")]
		public string Path { get; set; }
		[DataMember(Name="is_dir")]
		public bool IsDir { get; set; }
		/// <summary>
		/// Generic Icon Name
		/// </summary>
		[DataMember(Name = "icon")]
		public string Icon { get; set; }
		/// <summary>
		/// root folder for the app. We only support "dropbox";
		/// </summary>
		[DataMember(Name = "root")]
		public string Root { get; set; }
		[DataMember(Name = "size")]
		public string Size { get; set; }
	}
	/// <summary>
	/// Built by wrapping the raw search array in a "contents" object (see Search), so it can be
	/// deserialized as one object.
	/// </summary>
	[DataContract()]
	class SearchInfoItemCollection
	{
		[DataMember(Name="contents")]
		public SearchInfoItem[] Contents { get; set; }
	}
	/// <summary>
	/// Each entry is a two-element array of path and metadata. Delta rewrites element 1 of an entry
	/// to the entry's is_dir flag.
	/// </summary>
	[DataContract()]
	public class DeltaInfoItem
	{
		[DataMember(Name = "reset")]
		public bool reset { get; set; }
		[DataMember(Name = "cursor")]
		public string Cursor { get; set; }
		[DataMember(Name = "has_more")]
		public bool HasMore { get; set; }
		[DataMember(Name = "entries")]
		public IList<object[]> Entries { get; set; }
	}
	[DataContract()]
	public class FileInfoItem
	{
		[DataMember(Name = "size")]
		public string Size { get; set; }
		[DataMember(Name = "rev")]
		public string Rev { get; set; }
		[DataMember(Name = "thumb_exists")]
		public bool ThumbExists { get; set; }
		/// <summary>
		/// Same functionality as "size" property, but in bytes.
		/// </summary>
		[DataMember(Name = "bytes")]
		public string Bytes{get;set;}
		/// <summary>
		/// File modified time in UTC format
		/// </summary>
		[DataMember(Name="modified")]
		public string Modified{get;set;}
		/// <summary>
		/// Client modified time, as optionally provided by client when 
		/// the file was uploaded.
		/// </summary>
		[DataMember(Name="client_mtime")]
		public string ClientMTime{get;set;}
		/// <summary>
		/// The path of the file or folder
		/// </summary>
		[DataMember(Name="path")]
		public string Path{get;set;}
		[DataMember(Name="is_dir")]
		public bool IsDir{get;set;}
		/// <summary>
		/// Generic icon name.
		/// </summary>
		[DataMember(Name="icon")]
		public string Icon{get;set;}
		[DataMember(Name = "root")]
		public string Root { get; set; }
		/// <summary>
		/// Mime Type of file. Returned only if bytes specified and greater than 0.
		/// </summary>
		[DataMember(Name="mime_type")]
		public string MimeType{get;set;}
		/// <summary>
		/// Revision Id, same as rev, for compatibility.
		/// </summary>
		[DataMember(Name="revision")]
		public string Revision{get;set;}
	}
	[DataContract()]
	public class FolderInfoItem
	{
		/// <summary>
		/// Folder Size in KB or GB
		/// </summary>
		[DataMember(Name = "size")]
		public string Size { get; set; }
		[DataMember(Name = "hash")]
		public string Hash { get; set; }
		/// <summary>
		/// Folder Size in Bytes.
		/// </summary>
		[DataMember(Name="bytes")]
		public string Bytes{get;set;}
		[DataMember(Name="thumb_exists")]
		public string ThumbExists{get;set;}
		[DataMember(Name="rev")]
		public string Rev{get;set;}
		/// <summary>
		/// Modified Time String for Folder
		/// </summary>
		[DataMember(Name="modified")]
		public string Modified{get;set;}
		/// <summary>
		/// Path to Folder
		/// </summary>
		[DataMember(Name="path")]
		public string Path{get;set;}
		[DataMember(Name="is_dir")]
		public bool IsDir{get;set;}
		[DataMember(Name="icon")]
		public string Icon{get;set;}
		[DataMember(Name="root")]
		public string Root{get;set;}
		/// <summary>
		/// Children under folder, could be files or folders
		/// </summary>
		[DataMember(Name="contents")]
		public FileInfoItem[] Contents{get;set;}
	}
	/// <summary>
	/// Returned by every chunk PUT. UploadID has to go back with each later chunk and with the
	/// commit. Offset is where the server expects the next chunk.
	/// </summary>
	[DataContract()]
	public class ChunkedUploadResponse
	{
		[DataMember(Name = "upload_id")]
		public string UploadID { get; set; }
		[DataMember(Name = "offset")]
		public ulong Offset { get; set; }
		[DataMember(Name = "expires")]
		public string Expires { get; set; }
	}
	[DataContract()]
	public class AccountInfo
	{
		[DataMember(Name="referral_link")]
		public string ReferralLink{get;set;}
		[DataMember(Name="display_name")]
		public string DisplayName{get;set;}
		[DataMember(Name="uid")]
		public string Uid{get;set;}
		[DataMember(Name="country")]
		public string Country{get;set;}
		[DataMember(Name="quota_info")]
		public QuotaInfo QuotaInfo{get; set;}
	}
	[DataContract()]
	public class QuotaInfo
	{
		[DataMember(Name="shared")]
		public string Shared{get;set;}
		[DataMember(Name="quota")]
		public string Quota{get;set;}
		[DataMember(Name="normal")]
		public string Normal{get;set;}
	}
	#endregion 
	
	public class DropboxAPI
	{
		#region Constants
		/// <summary>
		/// Name of the base(root) folder. Do not confuse it with 
		/// root where it says "..we only suport this string.."
		/// </summary>
		public const string RootFolder = "dropbox";
		#endregion

		#region Config
		/// <summary>
		/// SyncRoot
		/// </summary>
		protected static Object _syncRoot = new Object();
		/// <summary>
		/// Configuration file for the App.
		/// </summary>
		protected static Configuration _configFile = null;
		/// <summary>
		/// Default RetryCount for all normal requests.
		/// </summary>
		protected static ulong _retryCount = 0;
		/// <summary>
		/// Default RetryCount for all upload requests.
		/// </summary>
		protected static ulong _uploadRetryCount = 0;
		/// <summary>
		/// Default Sleep Time while retrying any request.
		/// </summary>
		protected static TimeSpan? _sleepTime = null;
		/// <summary>
		/// Sleep Time while retrying upload.
		/// </summary>
		protected static TimeSpan? _uploadSleepTime = null;
		/// <summary>
		/// http Helper for DropboxAPI
		/// </summary>
		private static TransportHttpHelper _helper = null;
		/// <summary>
		/// Configuration file for the app
		/// </summary>
		public static Configuration ConfigFile
		{
			get
			{
				//return from class, as it will be global.
				if (_configFile == null)
				{
					// The config file sits beside the assembly that holds DropboxSession, for
					// example "X.dll" gives "X.dll.config". This lazy load takes no lock.
					Assembly callingAssembly = Assembly.GetAssembly(typeof(DropboxSession));
					_configFile = ConfigurationManager.OpenMappedExeConfiguration(
						new ExeConfigurationFileMap { ExeConfigFilename = callingAssembly.Location + ".config" },
						ConfigurationUserLevel.None);
				}
				return _configFile;
			}
		}

		/// <summary>
		/// Gets the mapped application settings Section.
		/// </summary>
		public static KeyValueConfigurationCollection ConfigCollection
		{
			get
			{
				return ConfigFile.AppSettings.Settings;
			}
		}
		/// <summary>
		/// Retry Count for normal requests.
		/// </summary>
		protected static ulong RetryCount
		{
			get
			{
				// A missing, unparsable or zero setting falls back to 15. A configured 0 therefore
				// cannot turn retries off.
				if (0 == _retryCount)
				{
					try
					{
						_retryCount = Convert.ToUInt64(ConfigFile.AppSettings.Settings["RetryCount"].Value);
					}
					catch
					{
						// ignored
					}
					if (0 == _retryCount)
					{
						_retryCount = 15;
					}
				}
				return _retryCount;
			}
		}
		/// <summary>
		/// Sleep time before retrying for normal requests
		/// </summary>
		protected static TimeSpan SleepTime
		{
			get
			{
				if (!_sleepTime.HasValue)
				{
					ulong s = 0;
					try
					{
						s = Convert.ToUInt64(ConfigFile.AppSettings.Settings["SleepTime"].Value);
					}
					catch
					{
						// ignored
					}
					if (0 == s)
					{
						s = 10000;
					}
					// The setting is in milliseconds. The default 10000 is 10 s.
					_sleepTime = TimeSpan.FromMilliseconds(s);
				}
				return _sleepTime.Value;
			}
		}
		/// <summary>
		/// Retry Count for all upload requests.
		/// </summary>
		protected static ulong UploadRetryCount
		{
			get
			{
				// Same fallback as RetryCount: anything that leaves 0 gives 15 attempts.
				if (0 == _uploadRetryCount)
				{
					try
					{
						_uploadRetryCount = Convert.ToUInt64(ConfigFile.AppSettings.Settings["UploadRetryCount"].Value);
					}
					catch
					{
						// ignored
					}
					if (0 == _uploadRetryCount)
					{
						_uploadRetryCount = 15;
					}
				}
				return _uploadRetryCount;
			}
		}
		/// <summary>
		/// Sleep Time for upload operations
		/// </summary>
		protected static TimeSpan UploadSleepTime
		{
			get
			{
				if (!_uploadSleepTime.HasValue)
				{
					ulong s = 0;
					try
					{
						s = Convert.ToUInt64(ConfigFile.AppSettings.Settings["UploadSleepTime"].Value);
					}
					catch
					{
						// ignored
					}
					if (0 == s)
					{
						s = 10000;
					}
					// Milliseconds again: a value of 1000 gives a one-second pause between upload
					// retries.
					_uploadSleepTime = TimeSpan.FromMilliseconds(s);
				}
				return _uploadSleepTime.Value;
			}
		}
		#endregion 

		#region URL

		/// <summary>
		/// URL for Dropbox.
		/// </summary>
		public static string BaseURL
		{
			get
			{
				return GetSetting("BaseURL", "https://api{0}.dropbox.com/1/{1}");
				// -content for filecontent, plain for others
			}
		}
		/// <summary>
		/// The value of an appSettings key of the plugin's config file, or defaultValue when it is
		/// missing.
		/// </summary>
		public static string GetSetting(string key, string defaultValue)
		{
			KeyValueConfigurationElement setting = ConfigCollection[key];
			return setting == null ? defaultValue : setting.Value;
		}
		/// <summary>
		/// Helper for generating all requests.
		/// </summary>
		protected static TransportHttpHelper _httpHelper
		{
			get
			{
				// Created on first use from the mapped appSettings. The setter lets callers swap
				// in another helper.
				if (_helper == null)
				{
					_helper = new TransportHttpHelper(ConfigCollection, DropboxAPI.RootFolder);
				}
				return _helper;
			}
			set
			{
				_helper = value;
			}
		}
		/// <summary>
		/// Converts path into URL compatible path.
		/// Replaces \ with / and removes basePath
		/// </summary>
		/// <param name="basePath"></param>
		/// <param name="path"></param>
		/// <returns></returns>
		public static string ConvertPath(string basePath, string path)
		{
			return _httpHelper.ConvertPath(basePath, path);
		}
		#endregion

		#region Account
		public static AccountInfo AccountInfo(ISession session)
		{
			AccountInfo retVal = null;
			string action = "account/info";
			retVal = SendRequestGetResponseJsonObject(session, action, "GET", typeof(AccountInfo), null) as AccountInfo;
			return retVal;
		}
		#endregion
		#region Item
		/// <summary>
		/// Checks if item exists.
		/// </summary>
		/// <param name="session"></param>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool Exists(ISession session, string path)
		{
			bool retVal = false;
			if (string.IsNullOrEmpty(path))
			{
				retVal =  false;
			}
			else
			{
				// A lone root token ("dropbox") counts as existing without any request.
				string[] tokens = Tokenize(path);
				string fileName = tokens[tokens.Length - 1];
				if (1 == tokens.Length && tokens[0] == RootFolder)
				{
					retVal = true;
				}
				else
				{
					// The parent folder is searched for the name, with at most 10 hits.
					String folder = path.Substring(0, path.LastIndexOf(fileName, StringComparison.Ordinal));
					string res = Search(session, folder, fileName, false, 10 /*10 is an arbitrary number*/);
					if (string.IsNullOrEmpty(res))
					{
						retVal =  false;
					}
					else
					{
						// iterate over results to compare the original search params.
						SearchInfoItemCollection collection = JsonHelper.Deserialize<SearchInfoItemCollection>(res);
						string resPath;
						foreach (SearchInfoItem item in collection.Contents)
						{
							// Rebuilds the local form of each hit so it can be compared with the
							// input. Root "dropbox" and Path "/a/b.txt" give "\dropbox\a\b.txt",
							// and a folder gets a trailing "\". The comparison ignores case.
							resPath = "/" + item.Root + item.Path;
							resPath = resPath.Replace('/', '\\');
							if (item.IsDir)
							{
								resPath += "\\";
							}
							retVal = 0 == String.Compare(resPath, path, true);
							if(retVal)
								break;
						}
					}
				}
			}
			return retVal;
		}
		public static ItemAttributes GetAttributes(ISession session, string path)
		{
			if (string.IsNullOrEmpty(path))
			{
				return ItemAttributes.AttributeNull;
			}
			// Decided only from a trailing backslash. No request is made.
			ItemAttributes retVal = ItemAttributes.Archive;
			if (path.EndsWith("\\"))
				retVal |= ItemAttributes.Directory;
			return retVal;
		}
		#endregion

		#region Delta
		public static DeltaInfoItem Delta(ISession session, string cursor)
		{
			string action = "delta?cursor=" + cursor;
			string responseString = SendRequestGetResponseString(session, action, "POST", new HttpStatusCode[0]);
			DeltaInfoItem result = JsonHelper.Deserialize<DeltaInfoItem>(responseString);
			// The flags are read again from the raw text: splitting on "[[" and "]]" leaves the
			// entries text at index 1. Each entry's quoted name is located in that text after the
			// previous entry's, and the first {...} after it is parsed as metadata.
			string[] deltas = responseString.Split(new string[] { "[[", "]]" }, StringSplitOptions.RemoveEmptyEntries);
			if (deltas.Length > 2)
			{
				string entireString = deltas[1];
				int searchFrom = 0;
				for (int i = 0; i < result.Entries.Count; i++)
				{
					// An entry with one element, or a deleted one (null metadata), has no metadata
					// to read.
					if (result.Entries[i].Length == 1 || result.Entries[i][1] == null)
					{
						continue;
					}
					string name = "\"" + result.Entries[i][0].ToString() + "\"";
					int startIndex = entireString.IndexOf(name, searchFrom, StringComparison.InvariantCultureIgnoreCase);
					// A name not found in the raw text leaves its entry as deserialized.
					if (-1 == startIndex)
					{
						continue;
					}
					searchFrom = startIndex + name.Length;
					deltas = entireString.Substring(startIndex).Split(new char[] { '{', '}' }, StringSplitOptions.None);
					if (deltas.Length > 2)
					{
						responseString = "{" + deltas[1] + "}";
						FileInfoItem info = JsonHelper.Deserialize<FileInfoItem>(responseString);
						result.Entries[i][1] = info.IsDir;
					}
				}
			}
			return result;
		}
		#endregion

		#region Metadata
		public static FileInfoItem GetMetadata(ISession session, string path)
		{
			FileInfoItem retVal = null;
			string action = "metadata?root=dropbox&path=" + GetRelativePath(path) + "&list=false";
			retVal = SendRequestGetResponseJsonObject(session, action, "GET", typeof(FileInfoItem), 
				new HttpStatusCode[]{ HttpStatusCode.Forbidden}) as FileInfoItem;
			return retVal;
		}

		public static FolderInfoItem GetFolderMetadata(ISession session, string path, ushort limit = 10000, 
			string hash = null, bool list = true)
		{
			FolderInfoItem retVal = null;
			// file_limit is capped at 25000, although a ushort could carry up to 65535.
			string action = "metadata?root=dropbox&path=" + GetRelativePath(path)
				+ "&file_limit=" + ((limit <= 25000) ? limit : 25000)
				+ (string.IsNullOrEmpty(hash) ? string.Empty : "&hash=" + hash)
				+ "&list=" + list.ToString().ToLower()
				+ "&include_deleted=false";
			retVal = SendRequestGetResponseJsonObject(session, action, "GET", typeof(FolderInfoItem), 
				new HttpStatusCode[] { HttpStatusCode.Forbidden }) as FolderInfoItem;
			return retVal;
		}

		public static string Search(ISession session, string path, string query, bool includeDeleted, ushort limit = 1000)
		{
			string retVal = string.Empty;
			string action = "search?root=dropbox&path=" + GetRelativePath(path)
				+ "&query=" + GetUriEscapeDataString(query)
				+ "&include_deleted=" + includeDeleted
				+ "&file_limit=" + ((limit <= 1000) ? limit : 1000);
			retVal = SendRequestGetResponseString(session, action, "POST", 
				new HttpStatusCode[] { HttpStatusCode.Forbidden });
			if (!string.IsNullOrEmpty(retVal))
			{
				// The service returns a bare JSON array. Wrapping it as {"contents":[...]} lets it
				// deserialize into SearchInfoItemCollection. An empty response stays empty so
				// callers can test for "no result".
				return string.Format("{{\"contents\":{0}}}", retVal);
			}
			else
			{
				return string.Empty;
			}
		}
		#endregion

		#region Create
		public static void CreateFolder(ISession session, string path)
		{
			string[] tokens = Tokenize(path);
			string current = string.Empty;
			// Builds each ancestor in turn. "dropbox/a/b" issues create calls for "dropbox/a" and
			// then "dropbox/a/b". The root token alone is never created. When the first token is
			// not the root, that token is created as well.
			foreach (string token in tokens)
			{
				if (string.IsNullOrEmpty(current))
				{
					current = token;
					if (token == RootFolder)
					{
						continue;
					}
				}
				else
				{
					current += '/' + token;
				}
				EnsureFolderExists(session, current);
			}
		}
		/// <summary>
		/// Ensures that folder exists.
		/// </summary>
		/// <param name="session"></param>
		/// <param name="path"></param>
		private static void EnsureFolderExists(ISession session, string path)
		{
			Create(session, path);
		}
		/// <summary>
		/// creates a folder in dropbox..
		/// </summary>
		/// <param name="session"></param>
		/// <param name="path"></param>
		public static void Create(ISession session, string path)
		{
			string action = "fileops/create_folder?root=dropbox&path=" + GetRelativePath(path);
			// Forbidden is passed as an ignored code, so asking for a level that is already there
			// does not throw.
			SendRequestGetResponseString(session, action, "POST", new HttpStatusCode[] { HttpStatusCode.Forbidden});
		}
		#endregion

		#region Delete
		public static void Delete(ISession session, string path, bool deleteNotEmpty = true)
		{
			string action = "fileops/delete?root=dropbox&path=" + GetRelativePath(path);
			// NotFound is ignored, so deleting a missing item does not throw.
			SendRequestGetResponseString(session, action, "POST", new HttpStatusCode[] { HttpStatusCode.NotFound});
		}
		#endregion

		#region Move

		public static void Move(ISession session, string fromPath, string toPath, bool overwrite,
			DateTime? modifiedTimeUTC = null)
		{
			// With overwrite the target is deleted first. The move itself passes no ignored codes.
			if (overwrite)
			{
				Delete(session, toPath , true);
			}
			string action = "fileops/move?root=dropbox&from_path=" + GetRelativePath(fromPath)
				+ "&to_path=" + GetRelativePath(toPath);
			SendRequestGetResponseString(session, action, "POST", null);
		}

#endregion

		#region download
		public static DropboxFileStream OpenRead(ISession session, IFile file)
		{
			DropboxFileStream retVal = null;
			// The escaped full name follows "files" directly. The DropboxFileStream created here
			// takes the response stream.
			string url = string.Format(BaseURL, "-content", "files") + GetUriEscapeDataString(file.FullName);
			Stream requestStream = SendRequestGetResponseStream(session, url, "GET", null);
			retVal = new DropboxFileStream(file, requestStream);
			return retVal;
		}
		#endregion

		#region Chunked Upload
		protected static Func<ISession, string, ulong, byte[], int, ChunkedUploadResponse> asyncUploadFile =
			delegate(ISession session, string uploadID, ulong offset, byte[] buffer, int count)
		{
			ChunkedUploadResponse retVal = new ChunkedUploadResponse();
			// The first chunk has no upload ID. Later chunks carry the ID that the server
			// returned.
			string action = "?offset=" + offset + (string.IsNullOrEmpty(uploadID) ? 
				string.Empty : string.Format("&upload_id={0}", uploadID));
			string url = string.Format(BaseURL, "-content", "chunked_upload") + action;
			bool retry = true;
			ulong currentRetryCount = UploadRetryCount;
			// Every WebException uses up one attempt. If all attempts fail with retryable errors,
			// the last one is rethrown.
			while (retry && (0 < currentRetryCount))
			{
				try
				{
					// Only one chunk request runs at a time across all upload tasks in the
					// process, even when several tasks are started.
					lock (_syncRoot) // wait for task to complete
					{
						HttpWebRequest request = GetRequest(session, url, "PUT");
						request.ContentLength = count;
						using (Stream reqStream = request.GetRequestStream())
						{
							reqStream.Write(buffer, 0, count);
							reqStream.Flush();
							retVal = _httpHelper.GetResponseJsonObject(request, typeof(ChunkedUploadResponse)) as ChunkedUploadResponse;
						}
					}
					retry = false;
				}
				catch (WebException webEx)
				{
					currentRetryCount--;
					retry = false;
					// Socket-level failures and 503 (throttling or overload) are retried after
					// UploadSleepTime. Any other WebException is rethrown at once.
					if (webEx.InnerException is System.Net.Sockets.SocketException)
					{
						retry = true;
					}
					else
					{
						var response = webEx.Response as System.Net.HttpWebResponse;
						if (response != null)
						{
							//503 Service unavailable. Either you are being throttled for performing too many 
							//operations right now, or you've overloaded our server. Utilize the backoff response 
							//header to determine how long to wait before attempting a retry. If you waited and the 
							//issue still persists, check the Content Server Status on Dev Forums
							if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
								retry = true;
						}	
					}
					if (retry && 0 < currentRetryCount)
					{
						Thread.Sleep(UploadSleepTime);
					}
					else
					{
						throw;
					}
				}
			}
			return retVal;
		};
		/// <summary>
		/// uploads a chunk to the server and returns transaction id
		/// for the next upload.
		/// </summary>
		/// <param name="session"></param>
		/// <param name="uploadID"></param>
		/// <param name="offset"></param>
		/// <param name="buffer"></param>
		/// <param name="count"></param>
		/// <param name="cancelToken"></param>
		/// <returns></returns>
		public static ChunkedUploadResponse UploadFile(ISession session, string uploadID, ulong offset, byte[] buffer, int count,
			CancellationToken cancelToken)
		{
			var task = DropboxAPI.UploadFileTask(session, uploadID, offset, buffer, count, cancelToken);
			// A failure inside the task comes out of Wait as an AggregateException, not as the
			// original WebException.
			task.Wait();
			return task.Result; 
		}
		
		public static Task<ChunkedUploadResponse> UploadFileTask(ISession session, string uploadID, ulong offset, byte[] buffer, int count,
			CancellationToken cancelToken)
		{
			// The token only stops the task if it is cancelled before the task starts. A chunk
			// already sending runs to the end.
			Task<ChunkedUploadResponse> task = Task<ChunkedUploadResponse>.Factory.StartNew(
				() => { return asyncUploadFile.Invoke(session, uploadID, offset, buffer, count); },
				cancelToken);
			return task;
		}
		#endregion

		#region Commit
		public static void CommitChunkedUpload(ISession session, string path, string uploadID)
		{
			// The escaped target path follows the endpoint name, and the upload ID goes in the
			// query string.
			string url = string.Format(BaseURL, "-content", "commit_chunked_upload") 
				+ GetUriEscapeDataString(path) + "?upload_id=" + uploadID;
			SendRequestGetResponseString(session, url, "POST", null);
		}
		#endregion

		#region HttpHelpers
		public static Uri GetUri(string url)
		{
			if (!url.StartsWith("https://") && !url.StartsWith("http://"))
			{
				url = string.Format(BaseURL, string.Empty, url);
			}
			// Backslashes in the query part are converted as well, not only those in the path.
			url = url.Replace("\\", "/");
			return new Uri(url);
		}
		/// <summary>
		/// Sends the request.
		/// </summary>
		/// <param name="session"></param>
		/// <param name="url"></param>
		/// <param name="method"></param>
		/// <returns></returns>
		public static string SendRequestGetResponseString(ISession session, string url, string method,
			HttpStatusCode[] ignoreCodes)
		{
			return _httpHelper.SendRequestGetResponseString(session, GetUri(url), method, ignoreCodes);
		}
		/// <summary>
		/// Async/ Task request
		/// </summary>
		protected static Func<ISession, string, string, HttpStatusCode[], string> asyncSendRequestGetResponse =
			delegate(ISession session, string url, string method, HttpStatusCode[] ignoreCodes)
		{
			return _httpHelper.SendRequestGetResponseString(session, GetUri(url), method, ignoreCodes);
		};

		public static Stream SendRequestGetResponseStream(ISession session, string url, string method, HttpStatusCode[] ignoreCodes)
		{
			return _httpHelper.SendRequestGetResponseStream(session, GetUri(url), method, ignoreCodes);
		}

		public static Object SendRequestGetResponseObject(ISession session, string url, string method, Type type, HttpStatusCode[] ignoreCodes)
		{
			return _httpHelper.SendRequestGetResponseObject(session, GetUri(url), method, type, ignoreCodes);
		}
		public static Object SendRequestGetResponseJsonObject(ISession session, string url, string method, Type type, HttpStatusCode[] ignoreCodes)
		{
			return _httpHelper.SendRequestGetResponseJsonObject(session, GetUri(url), method, type, ignoreCodes);
		}
		/// <summary>
		/// Creates a web request object.
		/// </summary>
		/// <param name="session"></param>
		/// <param name="url"></param>
		/// <param name="method"></param>
		/// <returns></returns>
		public static HttpWebRequest GetRequest(ISession session, string url, string method)
		{
			return _httpHelper.GetRequest(session, GetUri(url), method);
		}
		/// <summary>
		/// Gets response content as string.
		/// </summary>
		/// <param name="request"></param>
		/// <returns></returns>
		public static string GetResponse(HttpWebRequest request, HttpStatusCode[] ignoreCodes)
		{
			return _httpHelper.GetResponseString(request, ignoreCodes);
		}

		protected static void HandleException(Exception ex, HttpStatusCode[] ignoreCodes)
		{
			_httpHelper.HandleException(ex, ignoreCodes);
		}
		#endregion

		#region Helper Methods
		/// <summary>
		/// Splits path into fileName and path
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static string[] Tokenize(string value)
		{
			return HttpHelper.Tokenize(value);
		}
		/// <summary>
		/// Returns path relative to base folder.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static string GetRelativePath(string path)
		{
			return TransportHttpHelper.GetRelativePath(DropboxAPI.RootFolder, path);
		}
		/// <summary>
		/// Replacement for Uri.EscapeDataString
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static string GetUriEscapeDataString(string value)
		{
			return TransportHttpHelper.GetUriEscapeDataString(value);
		}
		/// <summary>
		/// Log Stream
		/// </summary>
		/// <param name="inStream"></param>
		/// <returns></returns>
		public static Stream LogStream( Stream inStream)
		{
			// With logging off or a null stream, the stream passed in is returned as it is.
			// Otherwise the content is copied into a rewound MemoryStream, which is returned so
			// the caller can still read it.
			Stream retVal = inStream;
			if ( !Logger.IsLogging || retVal == null )
			{
				return retVal; 
			}
			MemoryStream outStream = new MemoryStream();
			try
			{
				Monitor.Enter(outStream);
				retVal.CopyTo(outStream);
				string responseString = Encoding.UTF8.GetString(outStream.GetBuffer(), 0, (int)outStream.Length);
				LogString(responseString);
				outStream.Seek(0, SeekOrigin.Begin);
				retVal = outStream;
			}
			catch (Exception)
			{
				outStream.Dispose();
				throw;
			}
			finally
			{
				Monitor.Exit(outStream);
			}
			return retVal;
		}
		/// <summary>
		/// Log a string.
		/// </summary>
		/// <param name="msg"></param>
		public static void LogString(string msg)
		{
			Logger.Log(msg);
		}
		/// <summary>
		/// Logger for Drop Box.
		/// </summary>
		protected static Logger Logger
		{
			get
			{
				if (null == logger)
				{
					// Created on first use with an XML log named "DropboxAPI". There is no lock
					// around this.
					logger = new Logger(new NameValueCollection { 
						{ "AppName", "DropboxAPI" }, 
						{ "LogType", "xml"},
						{"LogFileMaxSize", "16"}
					});
				}
				return logger;
			}
		}
		private static Logger logger;
		#endregion
	}

	/// <summary>
	/// Caches item metadata. Subclasses fill the fields through the setters in GetMetadata.
	/// </summary>
	public abstract class DropboxItem : BaseItem
	{
		#region Cache
		private ulong? _size = null;
		private ItemAttributes? _attributes = null;
		private DateTime? _creationTimeUTC = null;
		private DateTime? _lastAccessTimeUTC = null;
		private DateTime? _lastWriteTimeUTC = null;
		#endregion
		#region Get Metadata
		protected abstract void GetMetadata();
		#endregion
		#region Public Properties

		public override bool Exists
		{
			get
			{
				// Not cached: every read runs a search against the service.
				return DropboxAPI.Exists(Session, FullName);
			}
			set
			{
				// ignore
			}
		}
		public override IPath PathHelper
		{
			get
			{
				return Session.PathHelper;
			}
		}
				
		private IFolder _rootFolder;
		public override IFolder Root
		{
			get
			{
				if (_rootFolder == null)
				{
					// Stays null when the path has no root, and is retried on the next read.
					string rootPath = PathHelper.GetPathRoot(TransportPath);
					if (!string.IsNullOrEmpty(rootPath))
					{
						_rootFolder = new DropboxFolder(rootPath, Session);
					}
				}
				return _rootFolder;
			}
			protected set
			{
				// ignore
			}
		}

		

		public override ulong Size
		{
			get
			{
				if (!_size.HasValue)
				{
					GetMetadata();
				}
				// If GetMetadata did not set a size, 0 is returned, and the lookup runs again on
				// every read.
				if (!_size.HasValue)
				{
					return 0;
				}
				return _size.Value;
			}
			set
			{
				_size = value;
			}
		}

		public override ItemAttributes Attributes
		{
			get
			{
				if (!_attributes.HasValue)
				{
					// Comes only from the item's type, never from the service.
					_attributes = ItemAttributes.Archive;
					if (this is DropboxFolder)
					{
						_attributes |= ItemAttributes.Directory;
					}
				}
				return _attributes.Value;
			}
			set
			{
				_attributes = value;
			}
		}

		public override DateTime CreationTimeUTC
		{
			get
			{
				// MinValue counts as not loaded, so a time that really is MinValue triggers a
				// metadata fetch on every read.
				if (!_creationTimeUTC.HasValue
					|| DateTime.MinValue == _creationTimeUTC)
				{
					GetMetadata();
				}
				if (!_creationTimeUTC.HasValue)
				{
					return DateTime.MinValue;
				}
				return _creationTimeUTC.Value;
			}
			set
			{
				_creationTimeUTC = value;
			}
		}

		public override DateTime LastAccessTimeUTC
		{
			get
			{
				// Same rule as CreationTimeUTC: unset or MinValue calls GetMetadata again.
				if (!_lastAccessTimeUTC.HasValue
					|| DateTime.MinValue == _lastAccessTimeUTC)
				{
					GetMetadata();
				}
				if (!_lastAccessTimeUTC.HasValue)
				{
					return DateTime.MinValue;
				}
				return _lastAccessTimeUTC.Value;
			}
			set
			{
				_lastAccessTimeUTC = value;
			}
		}

		public override DateTime LastWriteTimeUTC
		{
			get
			{
				// Same rule as CreationTimeUTC: unset or MinValue calls GetMetadata again.
				if (!_lastWriteTimeUTC.HasValue
					|| DateTime.MinValue == _lastWriteTimeUTC)
				{
					GetMetadata();
				}
				if (!_lastWriteTimeUTC.HasValue)
				{
					return DateTime.MinValue;
				}
				return _lastWriteTimeUTC.Value;
			}
			set
			{
				_lastWriteTimeUTC = value;
			}
		}
		#endregion

		#region Methods
		public override string ToString()
		{
			return TransportPath;
		}
		#endregion

	}
}
