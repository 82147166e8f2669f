/*
 * Reads a device's parameter block through UartSp and shows two profiles side by side. Field k of
 * devPrms is row k's profile A value and field 16+k its profile B value; comDataRdy fills them
 * from each code 0 reply, and comDisc marks the link down.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace dspvp
{
    public partial class dspVpForm : Form
    {
        private const int DEVPRMS_PROFILE_SIZE = 16;
        private const int DEVPRMS_SHOWN = 14; /* resv1, resv2 not shown */

        private UartSp uartSp;
        private devPrms prms;
        private FieldInfo[] prmsFields;

        public dspVpForm()
        {
            InitializeComponent();
            prms = new devPrms();
            prmsFields = typeof(devPrms).GetFields();
            // GetFields has no set order, so sorting by metadata token restores declaration order,
            // which the byte positions in comDataRdy rely on.
            Array.Sort(prmsFields, (a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
            for (int k = 0; k < DEVPRMS_SHOWN; k++) {
                gridPrms.Rows.Add(prmsFields[k].Name.Substring(3));
            }
            comDisc();
            uartSp = new UartSp(this);
        }

        public void comDataRdy(byte code, byte[] data, UInt16 size)
        {
            if (code != 0) {
                return;
            }
            for (int k = 0; k < prmsFields.Length; k++) {
                prmsFields[k].SetValue(prms, data[k]);
            }
            for (int k = 0; k < DEVPRMS_SHOWN; k++) {
                gridPrms.Rows[k].Cells[1].Value = prmsFields[k].GetValue(prms);
                // For example, row 0 shows fields 0 and 16, and row 13 shows fields 13 and 29.
                gridPrms.Rows[k].Cells[2].Value = prmsFields[DEVPRMS_PROFILE_SIZE + k].GetValue(prms);
            }
            labelLink.Text = "Connected";
        }

        public void comDisc()
        {
            labelLink.Text = "Disconnected";
        }

        private void dspVpForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            uartSp.spClose();
        }
    }
}
