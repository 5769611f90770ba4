/*
 * Adds folder operations to Item. Create sends mkdir and List fetches the entries under a path,
 * each through a file-operation caller from Item.CreateRestCaller.
 */
#region

using ElsaVio.DataContracts;

#endregion

namespace ElsaVio
{
    public class Folder : Item
    {
        public Folder(Session session)
            : base(session)
        {
        }

        public void Create(string path)
        {
            BaiduRestCaller restCaller = CreateRestCaller("mkdir");
            // Add appends rather than replaces, but a fresh caller has no earlier path key, so
            // only one path is sent.
            restCaller.QueryParameters.Add("path", path);
            restCaller.PutRequest();
        }

		public MetaDataList List(string path)
		{
			BaiduRestCaller restCaller = CreateRestCaller("list");
			restCaller.QueryParameters.Add("path", path);
            return restCaller.GetRequest(typeof(MetaDataList)) as MetaDataList;
		}
    }
}
