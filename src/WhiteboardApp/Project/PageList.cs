/*
 * Keeps a project's pages as children of a core tree object and tracks the most recently created
 * or imported page as the active one. NewPage numbers pages from a running counter. JSON export
 * writes each page into a "Pages" array, and JSON import rebuilds the children from that array.
 * Upload, drawing checks and binary export and import walk the existing children in order and cast
 * each one to Page.
 */
using Norritec.Shared.Core.Tree;
using Norritec.Shared.Graphics;
using Norritec.Shared.Network;
using Norritec.Shared.Pointer;
using Norritec.Shared.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO.Compression;


namespace Norritec.WhiteboardApp.Project
{
    internal class PageList : Shared.Core.CoreObject
    {
        private Session session  {  get;  }
        internal Page ActivePage { get { return activePage; } }
        

        private Page activePage;
        /// <summary>
        /// Starts at 1 and is not reset by ClearList, so numbering keeps rising across clears:
        /// after pages 1 to 3 and a clear, the next page gets ID 4.
        /// </summary>
        private int pageIDCounter = 1;

        internal PageList(Session session)
        {
            this.session  =  session;
        }
        internal Page NewPage()
        {
            Page newPage = new Page(session);
            newPage.SetPageID(pageIDCounter);
            pageIDCounter++;

            this.AddChild(newPage);
            // The newest page becomes active, so callers going through ActivePage act on it at
            // once.
            activePage  =  newPage;
            return newPage;
        }
        internal void ClearList()
        {
            // activePage is left as it was, so ActivePage still returns the removed page until
            // NewPage or ImportJson replaces it.
            this.RemoveAllChildren();
        }


        internal bool Upload()
        {
            foreach (var p in Childrens)
                ((Page)p).Upload();
            // Returns true whatever each page's Upload does.
            return true;
        }
        internal bool HasDrawing()
        {
            foreach (var p in Childrens)
            {
                // Stops at the first page that reports a drawing; an empty list gives false.
                if (((Page)p).HasDrawing())
                    return true;
            }
            return false;
        }

        #region Overrides

        #region JSON

        internal bool ExportJson(JObject parentNode)
        {
            JArray pagelistNode = new JArray();
            foreach (var p in Childrens)
            {
                // Stops at the first failing page, and then "Pages" is never added to parentNode.
                if (((Page)p).ExportJson(pagelistNode) != true)
                    return false;
            }
            parentNode.Add("Pages", pagelistNode);
            return true;
        }
        internal bool ImportJson(JObject parentNode)
        {
            var pagelistNode = (JArray)parentNode["Pages"];
            if (pagelistNode == null)
                return false;

            // Pages are cleared only after the "Pages" array is found, so a document without it
            // leaves the current pages untouched.
            ClearList();
            foreach (JObject page in pagelistNode.Children())
            {
                var newPage = new Page(session);
                // On failure, pages imported before this one stay added, and the last of them is
                // active.
                if (newPage.ImportJson(page) != true)
                    return false;

                AddChild(newPage);
                // After the loop the last imported page is active.
                activePage  =  newPage;
            }
            return true;
        }

        #endregion

        #region BINARY

        internal bool ExportBinary(ZipArchive archive)
        {
            foreach (var p in Childrens)
                ((Page)p).ExportBinary(archive);
            return true;
        }
        internal bool ImportBinary(ZipArchive archive)
        {
            // Works only on pages that already exist, so ImportJson must run first to create them.
            foreach (var p in Childrens)
                ((Page)p).ImportBinary(archive);
            return true;
        }

        #endregion Overrides

        #endregion

    }


}
