/*
 * Runs file operations for one session. Each method builds a caller whose operation is "file" and
 * whose method key names the action, sets its path keys and sends it. Reads use GET and parse
 * JSON, while move and delete use PUT and discard the reply.
 */
#region

using System;
using ElsaVio.DataContracts;

#endregion

namespace ElsaVio
{
    public class Item : SessionContainer
    {
        public Item(Session session)
            : base(session)
        {
        }

        public MetaData GetMetaData(string path)
        {
            BaiduRestCaller restCaller = CreateRestCaller("meta");
            restCaller.QueryParameters["path"] = path;
            MetaData result = null;
            try
            {
                var list = restCaller.GetRequest(typeof(MetaDataList)) as MetaDataList;
                // Only the first entry is returned; an empty list leaves the result null.
                if(list.List.Length > 0)
                {
                    result = list.List[0];
                }
            }
            catch (BaiduApiException exception)
            {
                // A BaiduApiException with Code 31066 is swallowed, and GetMetaData returns null.
                // Any other code is rethrown unchanged.
                if (31066 != exception.Code)
                {
                    throw;
                }
            }
            return result;
        }

		public void Move(string sourcePath, string destinationPath, DateTime? modifiedTimeUTC = null)
        {
	        BaiduRestCaller restCaller = CreateRestCaller("move");
			restCaller.QueryParameters["from"] = sourcePath;
			restCaller.QueryParameters["to"] = destinationPath;
			restCaller.PutRequest();
        }

		public void Delete(string path)
		{
			BaiduRestCaller restCaller = CreateRestCaller("delete");
            restCaller.QueryParameters["path"] = path;
            restCaller.PutRequest();
		}

        protected BaiduRestCaller CreateRestCaller(string methodName)
        {
            // The operation is fixed to "file", and methodName becomes the method query key.
            return CreateRestCaller("file", methodName);
        }

        protected BaiduRestCaller CreateRestCallerWithApiUrl(string methodName, string apiUrl)
        {
            BaiduRestCaller result = CreateRestCaller(methodName);
            // ApiUrl is replaced after setup, keeping the operation, access token and method
            // already set, so derived classes can reach another endpoint.
            result.ApiUrl = apiUrl;
            return result;
        }
    }
}
