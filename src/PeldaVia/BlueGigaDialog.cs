/*
 * Shows a small modal window while a Bluegiga device from BGFactory.get searches for a BT Smart
 * controller and connects to it. connect wires the Abort button and the progress callback, starts
 * the search and blocks in ShowDialog. Progress texts update the label, and the final step wraps
 * the device in a BTSmartDev and closes the window. Abort, the window's close button or a missing
 * dongle give a null result, and both handlers are detached before returning.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PeldaVia
{
    public class BlueGigaDialog
    {
        public delegate void DBGAbort(object sender);
        public delegate void DBGFound(object sender,BTSmartDevComBlueGiga dev);

        private BTSmartDev dev = null;

        /// <summary>
        /// Layout in pixels: a 300x100 client area with a 10 px margin, so the label line is 300 -
        /// 2*10 = 280 wide.
        /// </summary>
        private static int rowH =24;
        private static Size size = new Size(300, 100);
        private static int border = 10;
        private static Size lineSize = new Size(size.Width -2*border, 25);

        private Form inputBox = new Form();
        private Label lblMessage = new Label();
        private Button btnAbort = new Button();        

        public BlueGigaDialog()
        {
            inputBox.FormBorderStyle = FormBorderStyle.FixedDialog;
            inputBox.ClientSize = size;
            inputBox.Text = "BlueGiga Connection";

            lblMessage.Text = ".....";
            lblMessage.Size = lineSize;
            lblMessage.Location = new System.Drawing.Point(border, border);
            inputBox.Controls.Add(lblMessage);

            btnAbort.Text = "Abort";
            btnAbort.Size = new Size(60, rowH);
            // Bottom right corner: x = 300 - 60 - 10 = 230 and y = 100 - 10 - 24 = 66.
            btnAbort.Location = new System.Drawing.Point(size.Width - 60 - border, size.Height - border - rowH);
            inputBox.Controls.Add(btnAbort);
        }

        /// <summary>
        /// Blocks until the window closes and returns the connected device or null; dev is reset
        /// first so that a device from an earlier call is not returned.
        /// </summary>
        public BTSmartDev connect( DBGFound found, DBGAbort abort) {

            dev = null;

            BTSmartDevComBlueGiga bg = null;
            EventHandler abortHandler = (sender, args) => {                
                if (bg != null)
                {
                    bg.stop();
                }
                inputBox.Close();
            };

            // Raised from the device's BLE event handlers rather than the window's thread, so the
            // label change and the close go through Invoke. dev is set before the close, so
            // ShowDialog returns with it already in place.
            BTSmartDevComBlueGiga.DFoundBTSmart dFoundBTSmartHandler = (sender, step, done) =>
            {

                inputBox.Invoke( new System.Action(() =>
                {
                    lblMessage.Text = step;

                }));

                if (done)
                {
                    dev = new BTSmartDev(bg);                    
                    inputBox.Invoke(new System.Action(() =>
                    {
                        inputBox.Close();
                    }));
                }
            };

            // btnAbort is shared by every call, so this handler is removed again after ShowDialog,
            // and an earlier call's handler does not fire later.
            btnAbort.Click += abortHandler;

            bg = BGFactory.get();
            if (bg == null )
            {
                // The window still opens with this message and closes only through Abort or its
                // close button.
                lblMessage.Text = "no Bluegiga Dongle found";
               
            }  else
            {
                lblMessage.Text = "searching for BTSmart Controller\r\nPlease press the connect Button on the BTSmart";
                bg.onFoundBTSmart += dFoundBTSmartHandler;

                bg.searchAndConnectBTSmart();
            }

            inputBox.ShowDialog();
            //halt here until dialog is closed
            // Closed by its window button rather than Abort: the search is stopped here.
            if (dev == null && bg != null)
            {
                bg.stop();
            }
            btnAbort.Click -= abortHandler;
            if (bg != null)
            {
                bg.onFoundBTSmart -= dFoundBTSmartHandler;
            }

            return dev;
        }        

    }
}
