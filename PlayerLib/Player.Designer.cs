namespace PlayerLib
{
    partial class Player
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The native player is released here too, since Close removes it from Controls.
            if (disposing)
                fmplayerUC.Dispose();
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Player));
            this.fmplayerUC = new AxPlayerMSLib.AxPlayerMS();
            ((System.ComponentModel.ISupportInitialize)(this.fmplayerUC)).BeginInit();
            this.SuspendLayout();
            // 
            // fmplayerUC
            // 
            this.fmplayerUC.Dock = System.Windows.Forms.DockStyle.Fill;
            this.fmplayerUC.Enabled = true;
            this.fmplayerUC.Location = new System.Drawing.Point(0, 0);
            this.fmplayerUC.Name = "fmplayerUC";
            this.fmplayerUC.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("fmplayerUC.OcxState")));
            this.fmplayerUC.Size = new System.Drawing.Size(284, 264);
            this.fmplayerUC.TabIndex = 0;
            this.fmplayerUC.CurrentTime += new AxPlayerMSLib._DPlayerMSEvents_CurrentTimeEventHandler(this.fmplayer_CurrentTime);
            this.fmplayerUC.StatusChange += new AxPlayerMSLib._DPlayerMSEvents_StatusChangeEventHandler(this.fmplayer_StatusChange);
            this.fmplayerUC.ButtonDblL += new AxPlayerMSLib._DPlayerMSEvents_ButtonDblLEventHandler(this.fmplayer_ButtonDblL);
            // 
            // Player
            // 
            this.ClientSize = new System.Drawing.Size(284, 264);
            this.Controls.Add(this.fmplayerUC);
            this.Name = "Player";
            ((System.ComponentModel.ISupportInitialize)(this.fmplayerUC)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private AxPlayerMSLib.AxPlayerMS fmplayerUC;
    }
}
