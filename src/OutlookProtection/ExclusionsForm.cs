/*
 * Modal dialog for editing a list of excluded domains. UpdatedDomains and the list box hold the
 * same entries at the same indexes, so Add, Edit and Delete change both together and one
 * SelectedIndex addresses each. Save closes the dialog with DialogResult.OK, and the caller reads
 * UpdatedDomains afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace OutlookProtection
{
    public class ExclusionsForm : Form
    {
        private ListBox lstExclusions;
        private Button btnAdd;
        private Button btnEdit;
        private Button btnDelete;
        private Button btnSave;
        private FlowLayoutPanel buttonPanel;

        private void btnAdd_Click_1(object sender, EventArgs e)
        {
        }

        private void btnEdit_Click_1(object sender, EventArgs e)
        {
        }

        private void btnDelete_Click_1(object sender, EventArgs e)
        {
        }

        private void btnSave_Click_1(object sender, EventArgs e)
        {
        }

        public List<string> UpdatedDomains { get; private set; }

        /// <summary>
        /// UpdatedDomains stays null with this constructor. Only the list-taking constructor fills
        /// it and the list box.
        /// </summary>
        public ExclusionsForm()
        {
            InitializeComponent();
        }

        public ExclusionsForm(List<string> currentDomains)
        {
            // Copies the caller's list without blank entries, so changes reach the caller only
            // through UpdatedDomains, and duplicates already present are kept. The list box is
            // filled after InitializeComponent because that is where it is created.
            UpdatedDomains = new List<string>(currentDomains.Where(d => !string.IsNullOrWhiteSpace(d)));
            InitializeComponent();
            lstExclusions.Items.AddRange(UpdatedDomains.ToArray());
        }

        private void InitializeComponent()
        {
            this.lstExclusions = new ListBox();
            this.btnAdd = new Button();
            this.btnEdit = new Button();
            this.btnDelete = new Button();
            this.btnSave = new Button();
            this.buttonPanel = new FlowLayoutPanel();
            this.buttonPanel.SuspendLayout();
            this.SuspendLayout();

            // lstExclusions
            this.lstExclusions.Dock = DockStyle.Top;
            this.lstExclusions.Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lstExclusions.ItemHeight = 27;
            this.lstExclusions.Location = new System.Drawing.Point(10, 10);
            this.lstExclusions.Margin = new Padding(10, 10, 10, 0);
            this.lstExclusions.Name = "lstExclusions";
            this.lstExclusions.Size = new System.Drawing.Size(524, 301);
            this.lstExclusions.TabIndex = 0;

            // btnAdd
            this.btnAdd.FlatStyle = FlatStyle.System;
            this.btnAdd.Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnAdd.Location = new System.Drawing.Point(13, 3);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new System.Drawing.Size(120, 40);
            this.btnAdd.TabIndex = 0;
            this.btnAdd.Text = "Add";
            this.btnAdd.Click += BtnAdd_Click;

            // btnEdit
            this.btnEdit.FlatStyle = FlatStyle.System;
            this.btnEdit.Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnEdit.Location = new System.Drawing.Point(139, 3);
            this.btnEdit.Name = "btnEdit";
            this.btnEdit.Size = new System.Drawing.Size(120, 40);
            this.btnEdit.TabIndex = 1;
            this.btnEdit.Text = "Edit";
            this.btnEdit.Click += BtnEdit_Click;

            // btnDelete
            this.btnDelete.FlatStyle = FlatStyle.System;
            this.btnDelete.Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnDelete.Location = new System.Drawing.Point(265, 3);
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Size = new System.Drawing.Size(120, 40);
            this.btnDelete.TabIndex = 2;
            this.btnDelete.Text = "Delete";
            this.btnDelete.Click += BtnDelete_Click;

            // btnSave
            this.btnSave.FlatStyle = FlatStyle.System;
            this.btnSave.Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnSave.Location = new System.Drawing.Point(391, 3);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(120, 40);
            this.btnSave.TabIndex = 3;
            this.btnSave.Text = "Save";
            this.btnSave.Click += BtnSave_Click;

            // buttonPanel
            this.buttonPanel.Controls.Add(this.btnAdd);
            this.buttonPanel.Controls.Add(this.btnEdit);
            this.buttonPanel.Controls.Add(this.btnDelete);
            this.buttonPanel.Controls.Add(this.btnSave);
            this.buttonPanel.Dock = DockStyle.Bottom;
            this.buttonPanel.Location = new System.Drawing.Point(10, 342);
            this.buttonPanel.Name = "buttonPanel";
            this.buttonPanel.Padding = new Padding(10, 0, 10, 10);
            this.buttonPanel.Size = new System.Drawing.Size(524, 49);
            this.buttonPanel.TabIndex = 1;

            // ExclusionsForm
            this.ClientSize = new System.Drawing.Size(544, 401);
            this.Controls.Add(this.lstExclusions);
            this.Controls.Add(this.buttonPanel);
            this.Font = new Font("Arial", 10F);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "ExclusionsForm";
            this.Padding = new System.Windows.Forms.Padding(10);
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Manage Excluded Domains";
            this.buttonPanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private void BtnAdd_Click(object sender, EventArgs e)
        {
            string input = Microsoft.VisualBasic.Interaction.InputBox("Enter domain to exclude:", "Add Domain", "");
            // The trimmed input is compared case-insensitively, so 'Example.org' is refused when
            // 'example.org' is present. A blank or cancelled prompt adds nothing.
            if (!string.IsNullOrWhiteSpace(input) && !UpdatedDomains.Contains(input.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                UpdatedDomains.Add(input.Trim());
                lstExclusions.Items.Add(input.Trim());
            }
        }

        private void BtnEdit_Click(object sender, EventArgs e)
        {
            if (lstExclusions.SelectedIndex != -1)
            {
                string oldValue = lstExclusions.SelectedItem.ToString();
                string input = Microsoft.VisualBasic.Interaction.InputBox("Edit domain:", "Edit Domain", oldValue);
                // Writes the trimmed value at the same index in both lists. A blank answer leaves
                // the entry as it was.
                if (!string.IsNullOrWhiteSpace(input))
                {
                    int index = lstExclusions.SelectedIndex;
                    UpdatedDomains[index] = input.Trim();
                    lstExclusions.Items[index] = input.Trim();
                }
            }
        }

        private void BtnDelete_Click(object sender, EventArgs e)
        {
            if (lstExclusions.SelectedIndex != -1)
            {
                int index = lstExclusions.SelectedIndex;
                // Removing the same index from both keeps the two lists aligned.
                UpdatedDomains.RemoveAt(index);
                lstExclusions.Items.RemoveAt(index);
            }
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            // Setting DialogResult before Close lets ShowDialog return OK to the caller.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
