using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Norritec.Shared.Graphics
{
    /// <summary>
    /// A graphic made of child graphics, each under a key; the page keeps its drawing in one.
    /// </summary>
    public class BaseContainer : BaseGraphics
    {
        public const string objType = "BaseContainer";
        private const string GraphicsNode = "Graphics";
        private const uint BackgroundImageKey = 0xFFFFFFFF;

        public override string ObjType { get { return objType; } }

        public BaseContainer()
        {
        }

        private List<BaseGraphics> Snapshot()
        {
            TreeMutex.WaitOne();
            List<BaseGraphics> list = Childrens;
            TreeMutex.ReleaseMutex();
            return list;
        }

        public override void Draw(object context, MBGraphics mbGraphics)
        {
            foreach (BaseGraphics child in Snapshot())
            {
                child.Draw(context, mbGraphics);
            }
        }

        /// <summary>
        /// Adds a graphic under the given key, or under a new key when key is 0.
        /// A graphic already held under that key is replaced.
        /// </summary>
        /// <returns>The key of the graphic.</returns>
        public uint AddChildByKey(uint key, BaseGraphics graphic)
        {
            List<BaseGraphics> children = Snapshot();
            if (key == 0)
            {
                key = children.Where(c => c.Key != BackgroundImageKey).Select(c => c.Key).DefaultIfEmpty(0u).Max() + 1;
            }
            else
            {
                DeleteGraphicByKey(key);
            }
            base.AddChildByKey(key, graphic);
            return key;
        }

        public BaseGraphics GetGraphicByKey(uint key)
        {
            return Snapshot().FirstOrDefault(c => c.Key == key);
        }

        public void DeleteGraphicByKey(uint key)
        {
            BaseGraphics graphic = GetGraphicByKey(key);
            if (graphic != null)
            {
                RemoveChild(graphic);
            }
        }

        /// <summary>
        /// Removes the selected graphic.
        /// </summary>
        /// <returns>Its key, 0 when nothing is selected.</returns>
        public uint DeleteSelectedGraphic()
        {
            BaseGraphics graphic = Snapshot().FirstOrDefault(c => c.IsSelected);
            if (graphic == null)
            {
                return 0;
            }
            RemoveChild(graphic);
            return graphic.Key;
        }

        /// <summary>
        /// The topmost graphic that contains the point.
        /// </summary>
        public BaseGraphics GetContains(float x, float y)
        {
            List<BaseGraphics> children = Snapshot();
            children.Reverse();
            return children.FirstOrDefault(c => c.Contains(x, y));
        }

        public void SetStrokeColorOnSelectedGraphic(uint color)
        {
            foreach (BaseGraphics graphic in Snapshot().Where(c => c.IsSelected))
            {
                graphic.StrokeColor = color;
                if (graphic.DrawMode == DrawModes.FillAndStroke)
                {
                    graphic.FillColor = color;
                }
            }
        }

        public void SetFillColorOnSelectedGraphic(uint color)
        {
            foreach (BaseGraphics graphic in Snapshot().Where(c => c.IsSelected))
            {
                graphic.FillColor = color;
            }
        }

        public void SetStrokeWidthOnSelectedGraphic(int strokeWidth)
        {
            foreach (BaseGraphics graphic in Snapshot().Where(c => c.IsSelected))
            {
                graphic.StrokeWidth = strokeWidth;
            }
        }

        /// <summary>
        /// Writes the children as an array under "Graphics" in the page's content node.
        /// </summary>
        public bool ExportJson(JObject node)
        {
            JArray children = new JArray();
            foreach (BaseGraphics child in Snapshot())
            {
                child.ExportJson(children);
            }
            node.Add(GraphicsNode, children);
            return true;
        }

        public bool ImportJson(JObject node)
        {
            RemoveAllChildren();
            return ImportJson((JArray)node?[GraphicsNode], this);
        }
    }
}
