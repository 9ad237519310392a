/*
 * Holds a group of sprites and reports whether any of them is still busy: either its status is
 * "busy", or it is a "message" sprite whose form's dialog is "busy" or showing.
 */
using System.Collections.Generic;
using System.Media;

namespace Horologram
{
    public class EventTask
    {
        public List<Sprite> itemList = new List<Sprite>();

        public EventTask()
        {
        }

        /// <summary>
        /// Returns at the first busy item; an empty list gives false.
        /// </summary>
        public bool isBusy()
        {
            foreach(var item in itemList)
            {
                if(item.status == "busy")
                {
                    return true;
                }
                if(item.type == "message")
                {
                    if(item.ownerForm.mDialog.status == "busy" || item.ownerForm.mDialog.status == "show")
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
