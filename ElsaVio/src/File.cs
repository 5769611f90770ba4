#region

using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using ElsaVio.DataContracts;

#endregion

namespace ElsaVio
{
    /// <summary>
    /// A file in the PCS storage: download by range, upload in one piece or in chunks that are
    /// joined into a super file, and the change list of the whole storage.
    /// </summary>
    public class File : Item
    {
        public File(Session session)
            : base(session)
        {
        }

        /// <summary>
        /// The bytes from first to last (inclusive) of the file at path.
        /// </summary>
        public Stream Download(string path, long first, long last)
        {
            BaiduRestCaller restCaller = CreateRestCallerWithApiUrl("download", BaiduRestCaller.DownloadUrl);
            restCaller.QueryParameters["path"] = path;
            restCaller.Range = new System.Tuple<long, long>(first, last);
            return restCaller.GetRequest();
        }

        /// <summary>
        /// Uploads the first count bytes of data as a temporary chunk and returns its MD5, the id
        /// that CreateSuperFile joins.
        /// </summary>
        public string UploadChunk(byte[] data, int count)
        {
            BaiduRestCaller restCaller = CreateRestCallerWithApiUrl("upload", BaiduRestCaller.UploadUrl);
            restCaller.QueryParameters["type"] = "tmpfile";
            restCaller.Body = data.Take(count).ToArray();
            var result = restCaller.PostRequest(typeof(UploadInformation)) as UploadInformation;
            return result.Md5Signature;
        }

        /// <summary>
        /// Uploads data as the whole file at path, replacing it.
        /// </summary>
        public void Upload(string path, byte[] data)
        {
            BaiduRestCaller restCaller = CreateRestCallerWithApiUrl("upload", BaiduRestCaller.UploadUrl);
            restCaller.QueryParameters["path"] = path;
            restCaller.QueryParameters["ondup"] = "overwrite";
            restCaller.Body = data;
            restCaller.PostRequest();
        }

        /// <summary>
        /// Makes the file at path from the uploaded chunks, in the order of their ids.
        /// </summary>
        public void CreateSuperFile(string path, List<string> ids)
        {
            BaiduRestCaller restCaller = CreateRestCaller("createsuperfile");
            restCaller.QueryParameters["path"] = path;
            restCaller.QueryParameters["ondup"] = "overwrite";
            string blockList = string.Join(",", ids.Select(id => "\"" + id + "\""));
            restCaller.UploadValues(new NameValueCollection { { "param", "{\"block_list\":[" + blockList + "]}" } });
        }

        /// <summary>
        /// The changes since cursor; the first cursor is "null".
        /// </summary>
        public DiffInformation GetDifferences(string cursor)
        {
            BaiduRestCaller restCaller = CreateRestCaller("diff");
            restCaller.QueryParameters["cursor"] = cursor;
            return restCaller.GetRequest(typeof(DiffInformation)) as DiffInformation;
        }
    }
}
