using System.Drawing.Imaging;
using System.Windows.Forms;
using Microsoft.Win32;
using System.ComponentModel;
using System.Media;
using System.Drawing;
namespace Horologram
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;

            this.Text = "Form1";
        }
    }
}
