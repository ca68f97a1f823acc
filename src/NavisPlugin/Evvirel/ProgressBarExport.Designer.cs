namespace Evvirel
{
    public class ProgressBarExport : System.Windows.Forms.Form
    {
        public bool bAbort = false;

        #region Windows Form Designer generated code
       
        public System.Windows.Forms.ProgressBar progressBarEx;
        public System.Windows.Forms.Button buttonAbort;
        public System.Windows.Forms.Label Item_lb;

        private System.ComponentModel.IContainer components = null;
       
        public ProgressBarExport()
        {
            InitializeComponent();
        }

        private void ProgressBarExport_Shown(object sender, System.EventArgs e)
        {
        }
        
        public bool PerformStep(string item)
        {
            Item_lb.Text = item;

            progressBarEx.PerformStep();
            System.Windows.Forms.Application.DoEvents();
            return bAbort;

        }


        private void buttonAbort_Click(object sender, System.EventArgs e)
        {
            bAbort = true;
        }

        private void Item_lb_Click(object sender, System.EventArgs e)
        {

        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion Windows Form Designer generated code

        private void InitializeComponent()
        {
                this.progressBarEx = new System.Windows.Forms.ProgressBar();
                this.buttonAbort = new System.Windows.Forms.Button();
                this.Item_lb = new System.Windows.Forms.Label();
                this.SuspendLayout();
                // 
                // progressBarEx
                // 
                this.progressBarEx.Location = new System.Drawing.Point(12, 12);
                this.progressBarEx.Name = "progressBarEx";
                this.progressBarEx.Size = new System.Drawing.Size(340, 23);
                this.progressBarEx.Step = 1;
                this.progressBarEx.TabIndex = 0;
                // 
                // buttonAbort
                // 
                this.buttonAbort.Location = new System.Drawing.Point(277, 71);
                this.buttonAbort.Name = "buttonAbort";
                this.buttonAbort.Size = new System.Drawing.Size(75, 23);
                this.buttonAbort.TabIndex = 1;
                this.buttonAbort.Text = "Abort";
                this.buttonAbort.UseVisualStyleBackColor = true;
                this.buttonAbort.Click += new System.EventHandler(this.buttonAbort_Click);
                // 
                // Item_lb
                // 
                this.Item_lb.AutoSize = true;
                this.Item_lb.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F);
                this.Item_lb.Location = new System.Drawing.Point(12, 51);
                this.Item_lb.Name = "Item_lb";
                this.Item_lb.Size = new System.Drawing.Size(30, 13);
                this.Item_lb.TabIndex = 2;
                this.Item_lb.Text = "Item:";
                this.Item_lb.Click += new System.EventHandler(this.Item_lb_Click);
                // 
                // ProgressBarExport
                // 
                this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
                this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
                this.ClientSize = new System.Drawing.Size(362, 106);
                this.ControlBox = false;
                this.Controls.Add(this.Item_lb);
                this.Controls.Add(this.buttonAbort);
                this.Controls.Add(this.progressBarEx);
                this.MaximizeBox = false;
                this.MinimizeBox = false;
                this.Name = "ProgressBarExport";
                this.ShowIcon = false;
                this.ShowInTaskbar = false;
                this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
                this.Text = "Export progress ...";
                this.TopMost = true;
                this.Shown += new System.EventHandler(this.ProgressBarExport_Shown);
                this.ResumeLayout(false);
                this.PerformLayout();

        }
    }
}
