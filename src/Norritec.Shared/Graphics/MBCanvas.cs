using Norritec.Shared.Network;

namespace Norritec.Shared.Graphics
{
    //////
    //OBSOLETE:
    /////

    // <summary>
    // MBCanvas - Norritec Canvas is an empty skeleton just for reference.  In Norritec terms think of it as a "View"
    //                  Currently,this canvas only holds a page. but in the future the canvas might hold
    //                  multiple pages which maybe a canvas of a tabbed web browser or multiple windows while
    //                  'walking' between them.
    // </summary>
    class MBCanvas : BaseContainer
    {
        /// <summary>
        /// Adds no state or setup of its own; all construction is left to the parameterless
        /// BaseContainer constructor.
        /// </summary>
        public MBCanvas()
            : base()
        {
        }
    }
}
