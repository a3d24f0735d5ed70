/*
 * Shows an image at natural size and turns two clicks plus a typed distance into an entry on a
 * Projection. After any change, ShowProjection rebuilds the view from the projection: the image,
 * the entry list, and the validity and aspect-ratio line. The current pair of clicks lives in
 * points and picked, and PickPoint cycles these so that a third click starts a new pair. Opening a
 * projection file swaps in a new Projection object, and later handlers use that object through the
 * field.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LinearProjector
{
	/// <summary>
	/// Shows the image at 1:1 so that a click gives image pixels, and drives one Projection: two
	/// clicks and a distance make an entry; the list and the ratios follow every change.
	/// </summary>
	public class MainForm : Form
	{
		const string ProjectionFilter = "Linear projection (*.lpf)|*.lpf|Bitmap projection (*.bpf)|*.bpf";
		private Projection projection = new Projection();
		/// <summary>
		/// Holds the clicked points in image pixels; only the first picked slots hold real points.
		/// </summary>
		private Point[] points = new Point[2];
		/// <summary>
		/// Counts the valid clicks, from 0 to 2; AddEntry refuses to add until it reaches 2.
		/// </summary>
		private int picked = 0;
		private PictureBox picture = new PictureBox();
		private Label pointsLabel = new Label();
		private Label ratiosLabel = new Label();
		private ComboBox units = new ComboBox();
		private TextBox distance = new TextBox();
		private TextBox adjustment = new TextBox();
		private ListBox entries = new ListBox();

		public MainForm()
		{
			Text = "LinearProjector";
			Size = new Size(900, 650);

			Panel scroller = new Panel();
			scroller.Dock = DockStyle.Fill;
			scroller.AutoScroll = true;
			// AutoSize keeps the image at 1:1, so e.Location in PickPoint is an image pixel; the
			// scroller panel scrolls rather than scaling the image.
			picture.SizeMode = PictureBoxSizeMode.AutoSize;
			picture.MouseClick += PickPoint;
			scroller.Controls.Add(picture);

			units.DropDownStyle = ComboBoxStyle.DropDownList;
			units.Items.AddRange(new object[] { "Feet", "Metres" });
			// The combo index is used directly as the projection's unit code, so item order
			// matters: 0 is feet and 1 is metres.
			units.SelectedIndex = projection.Units;
			units.SelectedIndexChanged += delegate { projection.Units = units.SelectedIndex; };
			FlowLayoutPanel tools = new FlowLayoutPanel();
			tools.Dock = DockStyle.Top;
			tools.AutoSize = true;
			tools.Controls.Add(units);
			tools.Controls.Add(new Label { Text = "Distance:", AutoSize = true });
			tools.Controls.Add(distance);
			AddButton(tools, "Add", AddEntry);
			AddButton(tools, "Delete Last", delegate { projection.DeleteLast(); ShowProjection(); });
			AddButton(tools, "Clear", delegate { projection.Clear(); ShowProjection(); });
			tools.Controls.Add(new Label { Text = "Adjustment:", AutoSize = true });
			tools.Controls.Add(adjustment);
			AddButton(tools, "Adjust", Adjust);
			pointsLabel.AutoSize = true;
			tools.Controls.Add(pointsLabel);

			entries.Dock = DockStyle.Right;
			entries.Width = 300;
			ratiosLabel.Dock = DockStyle.Bottom;

			MenuStrip menu = new MenuStrip();
			ToolStripMenuItem file = new ToolStripMenuItem("&File");
			file.DropDownItems.Add("Open &Image...", null, OpenImage);
			file.DropDownItems.Add("&Open Projection...", null, OpenProjection);
			file.DropDownItems.Add("&Save Projection As...", null, SaveProjection);
			menu.Items.Add(file);

			// Docked controls are laid out from the last added to the first, so the menu and tools
			// take the top first, then the ratios label and the list. The scroller, added first,
			// fills whatever space is left.
			Controls.Add(scroller);
			Controls.Add(entries);
			Controls.Add(ratiosLabel);
			Controls.Add(tools);
			Controls.Add(menu);
			MainMenuStrip = menu;
			ShowPoints();
			ShowProjection();
		}

		private void AddButton(Control parent, string text, EventHandler click)
		{
			Button button = new Button();
			button.Text = text;
			button.AutoSize = true;
			button.Click += click;
			parent.Controls.Add(button);
		}

		private void PickPoint(object sender, MouseEventArgs e)
		{
			// A third click wraps the index back to 0, which drops the old pair; Point 2 then
			// shows "-" until it is picked again.
			if (picked == 2)
				picked = 0;
			points[picked++] = e.Location;
			ShowPoints();
		}

		private void ShowPoints()
		{
			pointsLabel.Text = "Point 1: " + (picked > 0 ? points[0].X + ", " + points[0].Y : "-")
				+ "   Point 2: " + (picked > 1 ? points[1].X + ", " + points[1].Y : "-");
		}

		private void ShowProjection()
		{
			// Rebuilds the list and labels in full rather than patching them, so it can follow any
			// change, including a new image or a newly opened file.
			picture.Image = projection.GetImage();
			entries.Items.Clear();
			for (int i=0; i<projection.GetCount(); i++)
				entries.Items.Add(projection.GetItemString(i));
			ratiosLabel.Text = (projection.Valid() ? "Valid" : "Not valid")
				+ "   Aspect ratio X: " + projection.GetAspectRatioX().ToString("N4")
				+ "   Y: " + projection.GetAspectRatioY().ToString("N4");
		}

		private void AddEntry(object sender, EventArgs e)
		{
			double value;
			if (picked < 2)
			{
				MessageBox.Show("Pick two points on the image first.");
				return;
			}
			if (!double.TryParse(distance.Text, out value))
			{
				MessageBox.Show("The distance is not a number.");
				return;
			}
			// The fit is metre-based, so feet are turned into metres.
			projection.Add(points[0].X, points[0].Y, points[1].X, points[1].Y, value,
				units.SelectedIndex == 0 ? 0.3048 : 1);
			ShowProjection();
		}

		private void Adjust(object sender, EventArgs e)
		{
			double value;
			if (!double.TryParse(adjustment.Text, out value))
			{
				MessageBox.Show("The adjustment is not a number.");
				return;
			}
			projection.AdjustMeasures(value);
			ShowProjection();
		}

		private void OpenImage(object sender, EventArgs e)
		{
			OpenFileDialog dialog = new OpenFileDialog();
			dialog.Filter = "Images (*.bmp;*.png;*.jpg;*.gif)|*.bmp;*.png;*.jpg;*.jpeg;*.gif";
			if (dialog.ShowDialog() != DialogResult.OK)
				return;
			projection.SetImage(Image.FromFile(dialog.FileName));
			ShowProjection();
		}

		private void OpenProjection(object sender, EventArgs e)
		{
			OpenFileDialog dialog = new OpenFileDialog();
			dialog.Filter = ProjectionFilter;
			if (dialog.ShowDialog() != DialogResult.OK)
				return;
			try
			{
				// The field is assigned only if the constructor succeeds, so a failed open keeps
				// the previous projection. The file is read with the units currently chosen in the
				// combo.
				projection = new Projection(dialog.FileName, units.SelectedIndex);
			}
			catch (Exception ex)
			{
				MessageBox.Show("The projection could not be opened: " + ex.Message);
				return;
			}
			Text = "LinearProjector - " + projection.GetFileName();
			ShowProjection();
		}

		private void SaveProjection(object sender, EventArgs e)
		{
			// A projection with no image is refused here, before any dialog opens.
			if (projection.GetImage() == null)
			{
				MessageBox.Show("Open an image before saving.");
				return;
			}
			SaveFileDialog dialog = new SaveFileDialog();
			dialog.Filter = ProjectionFilter;
			if (dialog.ShowDialog() != DialogResult.OK)
				return;
			// FilterIndex 1 is the LPF filter and 2 the BPF one, as Save takes them.
			projection.Save(dialog.FileName, dialog.FilterIndex);
			Text = "LinearProjector - " + projection.GetFileName();
		}
	}
}
