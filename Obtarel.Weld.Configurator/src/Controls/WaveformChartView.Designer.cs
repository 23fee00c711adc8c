using ZedGraph;
namespace Obtarel.Weld.Configurator.Controls
{
    partial class WaveformChartView
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.zedGraph = new ZedGraphControl();
            this.SuspendLayout();
            // 
            // zedGraph
            // 
            this.zedGraph.Dock = System.Windows.Forms.DockStyle.Fill;
            this.zedGraph.Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.zedGraph.IsAntiAlias = true;
            this.zedGraph.IsEnableSelection = true;
            this.zedGraph.IsPrintKeepAspectRatio = false;
            this.zedGraph.IsPrintScaleAll = false;
            this.zedGraph.IsSynchronizeXAxes = true;
            this.zedGraph.Location = new System.Drawing.Point(0, 0);
            this.zedGraph.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.zedGraph.Name = "zedGraph";
            this.zedGraph.ScrollGrace = 0D;
            this.zedGraph.ScrollMaxX = 0D;
            this.zedGraph.ScrollMaxY = 0D;
            this.zedGraph.ScrollMaxY2 = 0D;
            this.zedGraph.ScrollMinX = 0D;
            this.zedGraph.ScrollMinY = 0D;
            this.zedGraph.ScrollMinY2 = 0D;
            this.zedGraph.Size = new System.Drawing.Size(509, 427);
            this.zedGraph.TabIndex = 0;
            // 
            // WaveformChartView
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.Controls.Add(this.zedGraph);
            this.Name = "WaveformChartView";
            this.Size = new System.Drawing.Size(509, 427);
            this.ResumeLayout(false);

        }
        #endregion

        private ZedGraphControl zedGraph;
        private static FontSpec _fontSpec = new FontSpec("Trebuchet MS", 11, System.Drawing.SystemColors.ControlDarkDark, false, false, false);
    }
}
