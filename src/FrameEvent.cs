/*
 * Holds a type string and an image, each set through its own setter method.
 */
using System.Drawing;

namespace Horologram
{
    public class FrameEvent
    {
        public string type;

        public Image img;

        public FrameEvent()
        {
        }

        public void setType(string type)
        {
            this.type = type;
        }

        public void setImage(Image img)
        {
            this.img = img;
        }
    }
}
