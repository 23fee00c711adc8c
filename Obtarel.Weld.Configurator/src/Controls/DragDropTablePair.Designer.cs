using System.Windows.Forms;

namespace Obtarel.Weld.Configurator.Controls
{
    partial class DragDropTablePair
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DragDropTablePair));
            this._mainSplitContainer = new System.Windows.Forms.SplitContainer();
            this.panel2 = new System.Windows.Forms.Panel();
            this.label1 = new System.Windows.Forms.Label();
            this._allItemsGridView = new System.Windows.Forms.DataGridView();
            this._panelNumberOfItems = new System.Windows.Forms.Panel();
            this._lblNumberOfItems = new System.Windows.Forms.Label();
            this._btnCancelTransfer = new System.Windows.Forms.Button();
            this._btnTransferSelected = new System.Windows.Forms.Button();
            this._selectedItemsDataGrid = new System.Windows.Forms.DataGridView();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            ((System.ComponentModel.ISupportInitialize)(this._mainSplitContainer)).BeginInit();
            this._mainSplitContainer.Panel1.SuspendLayout();
            this._mainSplitContainer.Panel2.SuspendLayout();
            this._mainSplitContainer.SuspendLayout();
            this.panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._allItemsGridView)).BeginInit();
            this._panelNumberOfItems.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._selectedItemsDataGrid)).BeginInit();
            this.SuspendLayout();
            // 
            // _mainSplitContainer
            // 
            this._mainSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this._mainSplitContainer.Location = new System.Drawing.Point(0, 0);
            this._mainSplitContainer.Name = "_mainSplitContainer";
            // 
            // _mainSplitContainer.Panel1
            // 
            this._mainSplitContainer.Panel1.Controls.Add(this.panel2);
            this._mainSplitContainer.Panel1.Controls.Add(this._allItemsGridView);
            // 
            // _mainSplitContainer.Panel2
            // 
            this._mainSplitContainer.Panel2.Controls.Add(this._panelNumberOfItems);
            this._mainSplitContainer.Panel2.Controls.Add(this._btnCancelTransfer);
            this._mainSplitContainer.Panel2.Controls.Add(this._btnTransferSelected);
            this._mainSplitContainer.Panel2.Controls.Add(this._selectedItemsDataGrid);
            this._mainSplitContainer.Size = new System.Drawing.Size(758, 512);
            this._mainSplitContainer.SplitterDistance = 336;
            this._mainSplitContainer.TabIndex = 0;
            // 
            // panel2
            // 
            this.panel2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panel2.BackColor = System.Drawing.SystemColors.Info;
            this.panel2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel2.Controls.Add(this.label1);
            this.panel2.Location = new System.Drawing.Point(0, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(336, 31);
            this.panel2.TabIndex = 3;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.label1.Location = new System.Drawing.Point(5, 6);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(61, 18);
            this.label1.TabIndex = 0;
            this.label1.Text = "All items";
            // 
            // _allItemsGridView
            // 
            this._allItemsGridView.AllowUserToAddRows = false;
            this._allItemsGridView.AllowUserToDeleteRows = false;
            this._allItemsGridView.AllowUserToResizeRows = false;
            this._allItemsGridView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._allItemsGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this._allItemsGridView.Location = new System.Drawing.Point(0, 37);
            this._allItemsGridView.Name = "_allItemsGridView";
            this._allItemsGridView.ReadOnly = true;
            this._allItemsGridView.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this._allItemsGridView.ShowEditingIcon = false;
            this._allItemsGridView.Size = new System.Drawing.Size(336, 475);
            this._allItemsGridView.TabIndex = 1;
            // 
            // _panelNumberOfItems
            // 
            this._panelNumberOfItems.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._panelNumberOfItems.BackColor = System.Drawing.SystemColors.Info;
            this._panelNumberOfItems.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._panelNumberOfItems.Controls.Add(this._lblNumberOfItems);
            this._panelNumberOfItems.Location = new System.Drawing.Point(63, 0);
            this._panelNumberOfItems.Name = "_panelNumberOfItems";
            this._panelNumberOfItems.Size = new System.Drawing.Size(355, 31);
            this._panelNumberOfItems.TabIndex = 2;
            // 
            // _lblNumberOfItems
            // 
            this._lblNumberOfItems.AutoSize = true;
            this._lblNumberOfItems.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold);
            this._lblNumberOfItems.Location = new System.Drawing.Point(5, 6);
            this._lblNumberOfItems.Name = "_lblNumberOfItems";
            this._lblNumberOfItems.Size = new System.Drawing.Size(196, 18);
            this._lblNumberOfItems.TabIndex = 0;
            this._lblNumberOfItems.Text = "{0} items selected for transfer";
            // 
            // _btnCancelTransfer
            // 
            this._btnCancelTransfer.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this._btnCancelTransfer.Font = new System.Drawing.Font("Trebuchet MS", 9F);
            this._btnCancelTransfer.Image = ((System.Drawing.Image)(resources.GetObject("_btnCancelTransfer.Image")));
            this._btnCancelTransfer.Location = new System.Drawing.Point(2, 280);
            this._btnCancelTransfer.Name = "_btnCancelTransfer";
            this._btnCancelTransfer.Size = new System.Drawing.Size(55, 58);
            this._btnCancelTransfer.TabIndex = 0;
            this._btnCancelTransfer.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this._btnCancelTransfer.UseVisualStyleBackColor = true;
            this._btnCancelTransfer.Click += new System.EventHandler(this.CancelTransferForSelectedItems_Click);
            // 
            // _btnTransferSelected
            // 
            this._btnTransferSelected.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this._btnTransferSelected.Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this._btnTransferSelected.Image = ((System.Drawing.Image)(resources.GetObject("_btnTransferSelected.Image")));
            this._btnTransferSelected.Location = new System.Drawing.Point(2, 217);
            this._btnTransferSelected.Name = "_btnTransferSelected";
            this._btnTransferSelected.Size = new System.Drawing.Size(55, 58);
            this._btnTransferSelected.TabIndex = 0;
            this._btnTransferSelected.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this._btnTransferSelected.UseVisualStyleBackColor = true;
            this._btnTransferSelected.Click += new System.EventHandler(this.TransferSelectedItemsButton_Click);
            // 
            // _selectedItemsDataGrid
            // 
            this._selectedItemsDataGrid.AllowUserToAddRows = false;
            this._selectedItemsDataGrid.AllowUserToDeleteRows = false;
            this._selectedItemsDataGrid.AllowUserToResizeRows = false;
            this._selectedItemsDataGrid.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._selectedItemsDataGrid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this._selectedItemsDataGrid.Location = new System.Drawing.Point(63, 37);
            this._selectedItemsDataGrid.Name = "_selectedItemsDataGrid";
            this._selectedItemsDataGrid.ReadOnly = true;
            this._selectedItemsDataGrid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this._selectedItemsDataGrid.ShowEditingIcon = false;
            this._selectedItemsDataGrid.Size = new System.Drawing.Size(355, 475);
            this._selectedItemsDataGrid.TabIndex = 1;
            // 
            // toolTip
            // 
            this.toolTip.AutoPopDelay = 7000;
            this.toolTip.InitialDelay = 200;
            this.toolTip.ReshowDelay = 100;
            this.toolTip.ShowAlways = true;
            // 
            // DragDropTablePair
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.Controls.Add(this._mainSplitContainer);
            this.Name = "DragDropTablePair";
            this.Size = new System.Drawing.Size(758, 512);
            this._mainSplitContainer.Panel1.ResumeLayout(false);
            this._mainSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._mainSplitContainer)).EndInit();
            this._mainSplitContainer.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._allItemsGridView)).EndInit();
            this._panelNumberOfItems.ResumeLayout(false);
            this._panelNumberOfItems.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._selectedItemsDataGrid)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.SplitContainer _mainSplitContainer;
        private System.Windows.Forms.DataGridView _allItemsGridView;
        private System.Windows.Forms.DataGridView _selectedItemsDataGrid;
        private System.Windows.Forms.Button _btnCancelTransfer;
        private System.Windows.Forms.Button _btnTransferSelected;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Panel _panelNumberOfItems;
        private System.Windows.Forms.Label _lblNumberOfItems;
        private ToolTip toolTip;
    }
}
