/*
 * Represents one whiteboard project: it holds the session, a "Name" property and a page list, and
 * forwards drawing, pointer, tool and text calls to the page list's active page. SaveProject
 * writes a project.json zip entry, made of a marker property plus each page's JSON, and then lets
 * every page add its own binary entries. LoadProject reads the JSON first, so the pages exist
 * before their binary data is read. A page must exist before any forwarding call, because those
 * calls use ActivePage without a null check. NewProject and Clear each create one.
 */
using Norritec.Shared.Graphics;
using Norritec.Shared.Network;
using Norritec.Shared.Pointer;
using Norritec.Shared.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.IO.Compression;


namespace Norritec.WhiteboardApp.Project
{
    class Project : Shared.Core.CoreObject
    {
        private Session session;
        private PageList pagelist;
        private Page activePage;

        #region ThePersistence

        /// <summary>
        /// Name of the zip entry that holds the project's JSON; saving and loading both use it.
        /// </summary>
        private const string InternalJSONProjectFile = "project.json";

        internal Project(Session session)
        {
            this.session = session;
            // Registers Name with "<project>"; NewProject sets it back to that value.
            PropAdd("Name", defaultName);
            pagelist = new PageList(session);
        }

        internal void NewProject()
        {
            // Clears first, so a new project starts with exactly one fresh page.
            CloseProject();
            PropSet("Name", defaultName);
            activePage = pagelist.NewPage();
        }
        internal void CloseProject()
        {
            if (pagelist != null)
                pagelist.ClearList();
        }

        #endregion    The Persistence

        public void Upload()
        {
            if (pagelist != null)
                pagelist.Upload();
        }
        public void Clear()
        {
            if (pagelist != null)
            {
                pagelist.ClearList();

                // nothing can be drawn until a new page exists
                activePage = pagelist.NewPage();
            }
        }
        public bool HasDrawing()
        {
            // False both without a page list and when no page reports a drawing.
            return (pagelist != null) && pagelist.HasDrawing();
        }

        public void SetDPIScaling(float deviceScale)
        {
            session.mbGraphics.SetDPIScaling(deviceScale);
        }
        internal void ClearPage()
        {
            // This and the other forwarding methods reach pagelist.ActivePage directly, so they
            // act on whichever page NewPage or ImportJson made active last.
            pagelist.ActivePage.ClearPage();
        }
        public void ChangeTool(GraphicType index)
        {
            pagelist.ActivePage.ChangeTool(index);
        }
        public void Undo()
        {
            pagelist.ActivePage.Undo();
        }
        public void SetBackgroundFileBytes(byte[] buffer)
        {
            pagelist.ActivePage.SetBackgroundFileBytes(buffer);
        }


        #region Activities from WhiteboardApp

        internal bool DrawInteractiveLayer(LayerOnDrawEventArg e)
        {
            return pagelist.ActivePage.DrawInteractiveLayer(e);
        }
        internal void DrawWhiteboardLayer(LayerOnDrawEventArg e)
        {
            pagelist.ActivePage.DrawWhiteboardLayer(e);
        }
        internal void DrawBackgroundLayer(LayerOnDrawEventArg e)
        {
            pagelist.ActivePage.DrawBackgroundLayer(e);
        }
        internal bool PointerEvents(PointerEventsArg e)
        {
            return pagelist.ActivePage.PointerEvents(e);
        }
        internal bool ReceiveGraphicObject(DataBuffer message)
        {
            return pagelist.ActivePage.ReceiveGraphicObject(message);
        }
        internal void DeleteKeyPressed()
        {
            pagelist.ActivePage.DeleteSelectedObject();
        }
        internal void TextReadyForTextTool(string text, int fontSize)
        {
            pagelist.ActivePage.TextReadyForTextTool(text, fontSize);
        }
        internal void SetStrokeColor(uint color)
        {
            pagelist.ActivePage.SetStrokeColor(color);
        }
        internal void SetStrokeWidth(int strokeWidth)
        {
            pagelist.ActivePage.SetStrokeWidth(strokeWidth);
        }
        internal void ShowTouchHereIndicator(float x, float y, string name)
        {
            pagelist.ActivePage.ShowTouchHereIndicator(x, y, name);
        }
        internal void ShowMessageOnPage(float x, float y, string message, float timeInSeconds = 0, int fontSize = 0)
        {
            pagelist.ActivePage.ShowMessageOnPage(x, y, message, timeInSeconds, fontSize);
        }
        internal void ShowProgressIndicator(float x, float y, string message, float widthScale = 1, int timeInSeconds = 0)
        {
            pagelist.ActivePage.ShowProgressIndicator(x, y, message, widthScale, timeInSeconds);
        }
        internal void StopAnimation()
        {
            pagelist.ActivePage.StopAnimation();
        }

        internal void EditBackgroundImage()
        {
            pagelist.ActivePage.EditBackgroundImage();
        }


        #endregion



        #region Save & Load   The persistence

        #region Zip operations native files

        internal bool SaveProject(ZipArchive archive)
        {
            // The JSON entry stream is disposed before the pages add binary entries. In create
            // mode a ZipArchive allows only one entry to be open for writing at a time.
            using (var jsonEntry = archive.CreateEntry(InternalJSONProjectFile).Open())
            {
                if (ExportJson(jsonEntry) != true)
                    return false;
            }

            // The return value is ignored; success depends only on the JSON step.
            pagelist.ExportBinary(archive);
            return true;
        }
        internal bool LoadProject(ZipArchive archive)
        {
            // Requires a project.json entry. Without one, GetEntry yields null and Open throws
            // instead of returning false.
            using (var jsonEntry = archive.GetEntry(InternalJSONProjectFile).Open())
            {
                if (ImportJson(jsonEntry) != true)
                    return false;
            }

            // Runs after ImportJson so that the rebuilt pages read their own binary entries.
            pagelist.ImportBinary(archive);
            return true;
        }

        public bool ExportJson(Stream stream) {

            // Built in memory first, so nothing is written to the stream when a page fails to
            // export.
            var top = new JObject();
            top.Add(defMBprojInternal, JSONmbProjVers);   // must be first property of the project file for easier detection
            if (pagelist.ExportJson(top) != true) {
                TraceLog.WriteLineThr("*****Error: PageList.ExportJson() returned false.");
                return false;
            }
            // Disposing the JsonTextWriter also closes the StreamWriter and the entry stream
            // beneath it, which flushes the JSON into the archive.
            using (JsonTextWriter writer = new JsonTextWriter(new StreamWriter(stream)))
            {
                top.WriteTo(writer);
            }
            // Logs the whole project JSON on every successful export.
            TraceLog.WriteLine(top.ToString());
            return true;
        }

        public bool ImportJson(Stream stream) {
            var top = new JObject();
            using (JsonTextReader reader = new JsonTextReader(new StreamReader(stream)))
            {
                // The cast throws if the root token is not a JSON object.
                top = (JObject)JToken.ReadFrom(reader);
            }

            // The stream is accepted only when the marker property holds a non-empty string. Its
            // version value is not compared.
            if (string.IsNullOrEmpty((string)top[defMBprojInternal]))
                return false;

            // PageList.ImportJson also fails when the "Pages" array is missing.
            if (pagelist.ImportJson(top) != true) {
                TraceLog.WriteLineThr("*****Error: PageList.ImportJson() returned false.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Marker property name and format version written as the first property by ExportJson and
        /// checked by ImportJson.
        /// </summary>
        private const string  defMBprojInternal = "Norritec.Whiteboard";
        private const string JSONmbProjVers = "0.1";               // first version

        static readonly string defaultName  =  "<project>";

        #endregion Zip native files




        #endregion
    }


}
