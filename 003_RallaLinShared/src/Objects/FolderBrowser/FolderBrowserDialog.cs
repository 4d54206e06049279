/*
 * A Windows Forms folder picker built from plain controls, so it runs wherever Windows Forms runs.
 * It opens at SelectedPath, or at the user's profile folder when that does not exist, and lists the
 * subfolders of the folder it shows. A click puts a subfolder into the path box, a double-click
 * opens it and ".." opens the parent. OK accepts the path box when that folder exists. The title is
 * Description when UseDescriptionForTitle is set; otherwise Description is shown above the list.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace RallaLin.Shared.Objects.FolderBrowser
{
    public class FolderBrowserDialog
    {
        private const string ParentEntry = "..";

        public string SelectedPath { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public bool UseDescriptionForTitle { get; set; }

        public DialogResult ShowDialog()
        {
            using (var form = new Form())
            {
                var descriptionLabel = new Label { Dock = DockStyle.Top, Height = 32, Text = Description, Visible = !UseDescriptionForTitle };
                var pathBox = new TextBox { Dock = DockStyle.Top };
                var folderList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
                var buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
                var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                var okButton = new Button { Text = "OK" };
                buttonPanel.Controls.Add(cancelButton);
                buttonPanel.Controls.Add(okButton);

                form.Text = UseDescriptionForTitle && !string.IsNullOrEmpty(Description) ? Description : "Browse For Folder";
                form.ClientSize = new System.Drawing.Size(420, 420);
                form.StartPosition = FormStartPosition.CenterParent;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ShowInTaskbar = false;
                form.AcceptButton = okButton;
                form.CancelButton = cancelButton;
                // Docked controls fill in reverse order of adding, so the list is added first.
                form.Controls.Add(folderList);
                form.Controls.Add(pathBox);
                form.Controls.Add(descriptionLabel);
                form.Controls.Add(buttonPanel);

                string currentFolder = null;
                void ShowFolder(string folder)
                {
                    currentFolder = folder;
                    pathBox.Text = folder;
                    folderList.BeginUpdate();
                    folderList.Items.Clear();
                    if (Directory.GetParent(folder) != null)
                    {
                        folderList.Items.Add(ParentEntry);
                    }

                    try
                    {
                        foreach (string subFolder in Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                        {
                            folderList.Items.Add(Path.GetFileName(subFolder));
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // A folder the user may not list shows no subfolders.
                    }

                    folderList.EndUpdate();
                }

                folderList.SelectedIndexChanged += (sender, args) =>
                {
                    if (folderList.SelectedItem is string name && name != ParentEntry)
                    {
                        pathBox.Text = Path.Combine(currentFolder, name);
                    }
                };
                folderList.DoubleClick += (sender, args) =>
                {
                    if (folderList.SelectedItem is string name)
                    {
                        ShowFolder(name == ParentEntry ? Directory.GetParent(currentFolder).FullName : Path.Combine(currentFolder, name));
                    }
                };
                okButton.Click += (sender, args) =>
                {
                    if (Directory.Exists(pathBox.Text))
                    {
                        form.DialogResult = DialogResult.OK;
                    }
                };

                ShowFolder(Directory.Exists(SelectedPath) ? SelectedPath : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
                DialogResult result = form.ShowDialog();
                if (result == DialogResult.OK)
                {
                    SelectedPath = pathBox.Text;
                }

                return result;
            }
        }
    }
}
