/*
 * Lists one Baidu folder: Reset fetches the whole listing with one API call and keeps an
 * enumerator over the returned metadata. MoveNext passes each entry's name, directory flag and
 * size to the inherited filter, skips entries that do not match and loads the first match into the
 * current Item. The constructor calls Init and then Reset, so the listing request happens at
 * construction. The two Create methods build BaiduFolder and BaiduFile children of this folder.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ElsaVio;
using WDTransport.Functions;
using WDTransportBaidu.Factories;

namespace WDTransportBaidu.Functions
{
    public class BaiduItems : BaseItems
    {
        public BaiduItems(IFolder folder, FilterBy filterBy = FilterBy.Default, string searchPattern = "*")
        {
            this.Init(folder, filterBy, searchPattern);
            this.Reset();
        }


        #region IItems Members

        public override bool MoveNext()
        {
            if (ItemEnumerator != null)
            {
                while (ItemEnumerator.MoveNext())
                {
                    ElsaVio.DataContracts.MetaData metaData = ItemEnumerator.Current as ElsaVio.DataContracts.MetaData;
                    // The name is the last segment of the entry's API path, for example "a.txt"
                    // from "/docs/a.txt".
                    string name = Path.GetFileName(metaData.Path);

                    if (MatchFilter(name, metaData.IsDirectory, metaData.Size))
                    {
                        BaiduItem item = this.Item as BaiduItem;
                        item.SetMetaData(metaData);

                        return true;
                    }
                }
            }
            // Reached when the enumerator is missing or has no matching entries left.
            return false;
        }

        /// <summary>
        /// Lists the folder again from the service, so each reset shows current contents and costs
        /// one request.
        /// </summary>
        public override void Reset()
        {
            ElsaVio.Folder baiduFolder = new ElsaVio.Folder(BaiduApiSession);
            ElsaVio.DataContracts.MetaDataList metaDataList = baiduFolder.List(this.BaiduFolder.ApiPath);
            ItemEnumerator = metaDataList.List.GetEnumerator();
        }

        #endregion

        protected override IItem CreateFolderItem(string name)
        {
            // Adds the Directory attribute to whatever attributes the new folder already has.
            IFolder item = new BaiduFolder(this.BaiduFolder, name);
            item.Attributes |= ItemAttributes.Directory;

            return item;
        }

        protected override IItem CreateFileItem(string name, ulong size)
        {
            return new BaiduFile(this.BaiduFolder, name, size);
        }

        protected override void Dispose(bool isDisposing)
        {
        }

        /// <summary>
        /// The casts give null when the folder or session is not the Baidu type.
        /// </summary>
        protected BaiduFolder BaiduFolder
        {
            get
            {
                return this.Folder as BaiduFolder;
            }
        }

        protected BaiduSession BaiduSession
        {
            get
            {
                return this.BaiduFolder.Session as BaiduSession;
            }
        }

        protected ElsaVio.Session BaiduApiSession
        {
            get
            {
                return this.BaiduSession.BaiduApiSession;
            }
        }

        protected IEnumerator ItemEnumerator { get; set; }

    }
}
