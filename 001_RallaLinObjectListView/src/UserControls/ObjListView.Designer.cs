namespace RallaLin.ObjectListView.UserControls {
    partial class ObjListView {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent() {
            this.OlvItems = new RallaLin.ObjectListView.UserControls.FastDataListView();
            ((System.ComponentModel.ISupportInitialize)(this.OlvItems)).BeginInit();
            this.SuspendLayout();
            // 
            // olvItems
            // 
            this.OlvItems.AllowColumnReorder = true;
            this.OlvItems.AutoGenerateColumns = false;
            this.OlvItems.CellEditUseWholeCell = false;
            this.OlvItems.Cursor = System.Windows.Forms.Cursors.Default;
            this.OlvItems.DataSource = null;
            this.OlvItems.Dock = System.Windows.Forms.DockStyle.Fill;
            this.OlvItems.EmptyListMsg = "No results from DB";
            this.OlvItems.EmptyListMsgFont = new System.Drawing.Font("Times New Roman", 14.25F);
            this.OlvItems.FullRowSelect = true;
            this.OlvItems.HideSelection = false;
            this.OlvItems.IncludeColumnHeadersInCopy = true;
            this.OlvItems.Location = new System.Drawing.Point(0, 0);
            this.OlvItems.Margin = new System.Windows.Forms.Padding(0);
            this.OlvItems.Name = "OlvItems";
            this.OlvItems.OverrideNullValue = null;
            this.OlvItems.SelectColumnsOnRightClickBehaviour = ObjectListView.ColumnSelectBehaviour.Submenu;
            this.OlvItems.ShowCommandMenuOnRightClick = true;
            this.OlvItems.ShowGroups = false;
            this.OlvItems.ShowItemCountOnGroups = true;
            this.OlvItems.ShowItemToolTips = true;
            this.OlvItems.Size = new System.Drawing.Size(480, 257);
            this.OlvItems.SortGroupItemsByPrimaryColumn = false;
            this.OlvItems.TabIndex = 1;
            this.OlvItems.TintSortColumn = true;
            this.OlvItems.UseAlternatingBackColors = true;
            this.OlvItems.UseCellFormatEvents = true;
            this.OlvItems.UseCompatibleStateImageBehavior = false;
            this.OlvItems.UseFilterIndicator = true;
            this.OlvItems.UseFiltering = true;
            this.OlvItems.UseHotItem = true;
            this.OlvItems.UseTranslucentHotItem = true;
            this.OlvItems.UseTranslucentSelection = true;
            this.OlvItems.View = System.Windows.Forms.View.Details;
            this.OlvItems.VirtualMode = true;
            // 
            // ObjListView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.OlvItems);
            this.Name = "ObjListView";
            this.Size = new System.Drawing.Size(480, 257);
            ((System.ComponentModel.ISupportInitialize)(this.OlvItems)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion
        private RallaLin.ObjectListView.UserControls.FastDataListView OlvItems;
    }
}
