/*
 * Shows the stored favourite paths in a list and lets the user reorder them with Up and Down
 * buttons, or remove the selected one after a confirmation. The list box is only a view: each
 * change is written through FavoriteFiles to the registry, and RefreshList then rebuilds the items
 * from a fresh load. UpdateButtonStates runs after every rebuild and every selection change, so
 * the buttons match the current position.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MtabEditor
{
    public class FavoritesManagerForm : Form
    {
        private readonly ListBox    lstFavorites;
        private readonly Button     btnUp;
        private readonly Button     btnDown;
        private readonly Button     btnRemove;

        public FavoritesManagerForm()
        {
            Text = "Tvarkyti favoritus";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Arial", 10F);
            ClientSize = new Size(500, 360);

            lstFavorites = new ListBox
            {
                Dock = DockStyle.Fill,
                IntegralHeight = false
            };
            lstFavorites.SelectedIndexChanged += (s, e) => UpdateButtonStates();

            var rightPanel = new Panel { Dock = DockStyle.Right, Width = 120 };
            btnUp = new Button { Text = "Aukštyn", Left = 10, Top = 10, Width = 100, Height = 30 };
            btnDown = new Button { Text = "Žemyn", Left = 10, Top = 46, Width = 100, Height = 30 };
            btnUp.Click += (s, e) => MoveSelected(-1);
            btnDown.Click += (s, e) => MoveSelected(1);
            rightPanel.Controls.Add(btnUp);
            rightPanel.Controls.Add(btnDown);

            var bottomPanel = new Panel { Dock = DockStyle.Bottom, Height = 40 };
            btnRemove = new Button { Text = "Pašalinti pasirinktą", Left = 10, Top = 6, Width = 160, Height = 28 };
            var btnClose = new Button { Text = "Uždaryti", Left = 180, Top = 6, Width = 90, Height = 28 };
            btnRemove.Click += (s, e) =>
            {
                if (lstFavorites.SelectedItem == null)
                    return;
                string path = lstFavorites.SelectedItem.ToString();
                if (MessageBox.Show(this, "Pašalinti iš favoritų?\n" + path, "mTab Editor",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    FavoriteFiles.Remove(path);
                    // Rebuilding clears the selection, so Remove stays disabled until another item
                    // is picked.
                    RefreshList();
                }
            };
            btnClose.Click += (s, e) => Close();
            bottomPanel.Controls.Add(btnRemove);
            bottomPanel.Controls.Add(btnClose);

            // The Fill list is added before the docked panels, so the panels claim the right and
            // bottom edges and the list takes the space that remains.
            Controls.Add(lstFavorites);
            Controls.Add(rightPanel);
            Controls.Add(bottomPanel);

            RefreshList();
        }

        private void RefreshList()
        {
            lstFavorites.Items.Clear();
            foreach (string path in FavoriteFiles.Load())
                lstFavorites.Items.Add(path);
            UpdateButtonStates();
        }

        /// <summary>
        /// Up is off on the first row and Down on the last. With nothing selected (index -1), all
        /// three buttons are off.
        /// </summary>
        private void UpdateButtonStates()
        {
            bool hasItems = FavoriteFiles.Load().Count > 0;
            int index = lstFavorites.SelectedIndex;
            btnRemove.Enabled = hasItems && index >= 0;
            btnUp.Enabled = hasItems && index > 0;
            btnDown.Enabled = hasItems && index >= 0 && index < lstFavorites.Items.Count - 1;
        }

        /// <summary>
        /// Moves the selected path by delta positions in the stored order. With index 2 and delta
        /// -1, the entry is removed at 2 and inserted at 1, so it swaps with the entry above it.
        /// </summary>
        private void MoveSelected(int delta)
        {
            int index = lstFavorites.SelectedIndex;
            if (index < 0)
                return;
            var list = FavoriteFiles.Load();
            int newIndex = index + delta;
            if (newIndex < 0 || newIndex >= list.Count)
                return;
            string moved = list[index];
            list.RemoveAt(index);
            list.Insert(newIndex, moved);
            FavoriteFiles.SaveOrder(list);
            RefreshList();
            // Items.Clear in RefreshList dropped the selection, so it is set again to keep the
            // moved entry selected. This also fires SelectedIndexChanged, which refreshes the
            // buttons.
            lstFavorites.SelectedIndex = newIndex;
        }
    }
}
