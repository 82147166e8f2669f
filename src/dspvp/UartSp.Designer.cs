namespace dspvp
{
    partial class UartSp
    {
        private System.ComponentModel.IContainer components = null;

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
            this.serialPortSp = new System.IO.Ports.SerialPort(this.components);
            this.timerSp = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // serialPortSp
            // 
            this.serialPortSp.BaudRate = 115200;
            this.serialPortSp.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(this.serialPortSp_DataReceived);
            this.serialPortSp.ErrorReceived += new System.IO.Ports.SerialErrorReceivedEventHandler(this.serialPortSp_ErrorReceived);
            // 
            // timerSp
            // 
            this.timerSp.Tick += new System.EventHandler(this.timerSp_Tick);
            // 
            // UartSp
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "UartSp";
            this.ResumeLayout(false);
        }

        private System.IO.Ports.SerialPort serialPortSp;
        private System.Windows.Forms.Timer timerSp;
    }
}
