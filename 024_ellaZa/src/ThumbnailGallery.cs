/*
 * Shows a centered grid of picture boxes, one per frame rectangle taken from a TrackFileReader,
 * and flips through up to nine rows of bitmaps for them on a 750 ms timer. ShowItems clears the
 * old content, builds the frames array and the slide table (rows by frames), creates the boxes,
 * lays them out, fills each row and then shows row 0. Layout, UpdateImages and DisplayImages share
 * frames, slide and index, and they do nothing unless the panel holds exactly one control per
 * frame. ShowError goes through ClearThumbnails, which disposes the boxes and bitmaps and resets
 * index to -1.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

public sealed class ThumbnailGallery : UserControl
{
    private RectBounds[] frames;
    private Bitmap[,] slide;
    private int index;

    public ThumbnailGallery()
    {
        InitializeComponent();
        this.SetStyle(ControlStyles.Selectable, false);
    }
    internal void ShowItems(TrackFileReader summary)
    {
        ClearThumbnails();

        this.imagesPanel.Visible = true;
        this.messageBox.Visible = false;
        this.frames = summary.EnumerateRecords().ToArray();
        int rows = Math.Min(summary.RecordCount(), 9);
        this.slide = new Bitmap[rows, this.frames.Length];
        CreateImageControl();
        Layout();
        for (int row = 0; row < rows; row++)
        {
            // With nine or fewer records, each row maps to its own record. Otherwise rows are
            // spread across the range: 20 records and 9 rows give positions 1, 3, 5 and so on up
            // to 9*19/10 = 17.
            int position = rows == summary.RecordCount() ? row : (row + 1) * (summary.RecordCount() - 1) / (rows + 1);
            UpdateImages(row, summary, position);
        }
        DisplayImages(0);
    }

    internal void ShowError(Exception reason)
    {
        ClearThumbnails();

        this.messageBox.Text = "Failed to show thumbnails due to: " + reason.Message;
        this.messageBox.Visible = true;
        Layout();
    }
    internal void ClearThumbnails()
    {
        this.imagesPanel.Visible = false;
        this.messageBox.Visible = false;
        foreach (Control control in this.imagesPanel.Controls)
        {
            PictureBox picture = (PictureBox)control;
            if (picture != null)
            {
                if (picture.Image != null)
                {
                    picture.Image.Dispose();
                    picture.Image = null;
                }
                picture.Dispose();
            }
        }
        this.imagesPanel.Controls.Clear();
        if (this.slide != null)
        {
            foreach (Bitmap bitmap in this.slide)
            {
                bitmap?.Dispose();
            }
            this.slide = null;
        }
        this.frames = null;
        // -1 marks that no row is displayed.
        this.index = -1;
    }

    private void CreateImageControl()
    {
        this.imagesPanel.Controls.Clear();
        this.imagesPanel.Controls.AddRange(
            (from f in this.frames
             select CreatePictureBox(f)
            ).ToArray());
    }

    private static PictureBox CreatePictureBox(RectBounds frame)
    {
        // Boxes start hidden; DisplayImages shows each one only once it has a bitmap, and
        // StretchImage fills whatever size Layout gives the box.
        return new PictureBox { Visible = false, SizeMode = PictureBoxSizeMode.StretchImage };
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        this.Layout();
    }

    private void Layout()
    {
        int top = 5, left = 5;
        this.messageBox.SetBounds(left, top, Math.Max(0, this.ClientSize.Width - 10), Math.Max(0, this.ClientSize.Height - 10));
        if (this.frames == null)
        {
            return;
        }
        // OnLayout can run before CreateImageControl has added the boxes, so positioning waits
        // until the counts match.
        if (this.imagesPanel.Controls.Count != this.frames.Length)
        {
            return;
        }
        RedrawControl.SuppressRedraw(this);
        try
        {
            // The returned divisor is used as the column count, so frames.Length / cols divides
            // exactly.
            int cols = FindBestArrangement();
            int rows = this.frames.Length / cols;
            Size availableSize = ArrangeToAdapter(cols, rows);
            int[] width = new int[cols];
            int[] height = new int[rows];
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    int i = c + r * cols;
                    Size size = CalcImageSize(availableSize, this.frames[i]);
                    width[c] = Math.Max(width[c], size.Width);
                    height[r] = Math.Max(height[r], size.Height);
                }
            }
            // These are the block's total size including the 5-pixel gaps; the block is centered
            // by halving the leftover space, which goes negative when the block does not fit.
            int allWidth = width.Sum() + (cols - 1) * 5;
            int allheight = height.Sum() + rows * 5;
            Size size1 = this.ClientSize;
            left = (size1.Width - allWidth) / 2;
            size1 = this.ClientSize;
            top = (size1.Height - allheight) / 2;
            this.imagesPanel.SetBounds(0, 0, (this.ClientSize).Width, top + allheight - 2);
            for (int r = 0; r < rows; r++)
            {
                int x = left;
                for (int c = 0; c < cols; c++)
                {
                    int i = c + r * cols;
                    Size cell = new Size(width[c], height[r]);
                    Size size = CalcImageSize(cell, this.frames[i]);
                    // Each image is centered in its cell; the cell's width is the widest image in
                    // its column and its height the tallest image in its row.
                    this.imagesPanel.Controls[i].SetBounds(x + (cell.Width - size.Width) / 2, top + (cell.Height - size.Height) / 2, size.Width, size.Height);
                    x += width[c] + 5;
                }
                top += height[r] + 5;
            }
        }
        finally
        {
            // Redraw resumes even if sizing throws, so the control is not left frozen.
            RedrawControl.ResumeRedraw(this);
            this.Refresh();
        }
    }

    private int FindBestArrangement()
    {
        int priorArea = 0, row = 1;
        // Each divisor of the frame count is tried as a column count, and the one whose fitted
        // images cover the largest total area wins, the earliest on ties. With 4 frames it tries
        // 1, 2 and 4 columns, and it returns 1 if every area is 0.
        for (int r = 1; r <= this.frames.Length; r++)
        {
            int c = this.frames.Length / r;
            if (c * r == this.frames.Length)
            {
                Size a = ArrangeToAdapter(r, c);
                int area = Enumerable.Sum(this.frames, f => ImageExtensions.Area(CalcImageSize(a, f)));
                if (area > priorArea)
                {
                    priorArea = area;
                    row = r;
                }
            }
        }
        return row;
    }

    private Size ArrangeToAdapter(int cols, int rows)
    {
        // This is the cell size after a 5-pixel margin around and between cells: width 343 with 2
        // columns gives (343 - 15) / 2 = 164.
        return new Size( (ClientSize.Width - 5 * (cols + 1)) / cols, (ClientSize.Height - 5 * (rows + 1)) / rows);
    }
    private Size CalcImageSize(Size g, RectBounds a)
    {
        if (!ImageExtensions.IsNonEmpty(g))
        {
            return Size.Empty;
        }
        if (a == null)
        {
            return Size.Empty;
        }
        Size i = new Size(a.Width, a.Height);
        if (!ImageExtensions.IsNonEmpty(i))
        {
            return Size.Empty;
        }
        // In the ia > ga branch the result takes g's full width and scales the height by g.Width /
        // i.Width; a 400x100 frame in a 200x100 g gives 200x50. The other branch takes g's full
        // height instead.
        double ga = ImageExtensions.AspectRatio(g);
        double ia = ImageExtensions.AspectRatio(i);
        if (ia == ga)
        {
            return g;
        }
        if (ia > ga)
        {
            return new Size(g.Width, i.Height * g.Width / i.Width);
        }
        else
        {
            return new Size(i.Width * g.Height / i.Height, g.Height);
        }
    }

    private void UpdateImages(int slide, TrackFileReader summary, int position)
    {
        if( this.frames == null )
        {
            return;
        }
        if( this.imagesPanel.Controls.Count != this.frames.Length )
        {
            return;
        }
        try
        {
            // A row is filled only when the reader contains this position; rows left empty keep
            // null bitmaps, which hide the boxes when that row is shown.
            if (summary.Contains(position))
            {
                for (int i = 0; i < this.frames.Length; i++)
                {
                    this.slide[slide, i] = summary.GetBitmap(this.frames[i].X, this.frames[i].Y);
                }
            }
        }
        catch (Exception exp)
        {
            // A failing reader only logs a warning, and bitmaps read before the failure stay in
            // the row.
            Trace.TraceWarning(exp.ToString());
        }
    }

    private void DisplayImages(int slide)
    {
        if (this.slide == null || this.frames == null)
        {
            return;
        }
        if (this.imagesPanel.Controls.Count != this.frames.Length)
        {
            return;
        }
        if (this.frames.Length != this.slide.GetLength(1))
        {
            return;
        }
        slide = Math.Max(0, Math.Min(this.slide.GetLength(0), slide));
        for (int i = 0; i < this.frames.Length; i++)
        {
            Bitmap image = this.slide[slide, i];
            PictureBox picture = (PictureBox)this.imagesPanel.Controls[i];
            picture.Image = image;
            // A null bitmap hides its box; the check avoids setting Visible when it would not
            // change.
            bool visible = image != null;
            if (picture.Visible != visible)
            {
                picture.Visible = visible;
            }
        }
        index = slide;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }
    #region Component Designer
    private IContainer components;
    private Panel imagesPanel;
    private TextBox messageBox;
    /// <summary>
    /// Ticks every 750 ms while enabled, steps index forward modulo the row count and shows that
    /// row; it returns early while frames or slide is null.
    /// </summary>
    private Timer slideTimer;

    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        this.imagesPanel = new System.Windows.Forms.Panel();
        this.messageBox = new System.Windows.Forms.TextBox();
        this.slideTimer = new System.Windows.Forms.Timer(this.components);
        this.SuspendLayout();
        // 
        // imagesPanel
        // 
        this.imagesPanel.Anchor = System.Windows.Forms.AnchorStyles.None;
        this.imagesPanel.CausesValidation = false;
        this.imagesPanel.Location = new System.Drawing.Point(0, 0);
        this.imagesPanel.Name = "imagesPanel";
        this.imagesPanel.Size = new System.Drawing.Size(343, 387);
        this.imagesPanel.TabIndex = 1;
        // 
        // messageBox
        // 
        this.messageBox.BackColor = System.Drawing.Color.LightYellow;
        this.messageBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
        this.messageBox.CausesValidation = false;
        this.messageBox.Cursor = System.Windows.Forms.Cursors.IBeam;
        this.messageBox.ForeColor = System.Drawing.Color.Maroon;
        this.messageBox.Location = new System.Drawing.Point(256, 395);
        this.messageBox.Margin = new System.Windows.Forms.Padding(5);
        this.messageBox.Multiline = true;
        this.messageBox.Name = "messageBox";
        this.messageBox.ReadOnly = true;
        this.messageBox.Size = new System.Drawing.Size(72, 26);
        this.messageBox.TabIndex = 2;
        this.messageBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
        // 
        // slideTimer
        // 
        this.slideTimer.Enabled = true;
        this.slideTimer.Interval = 750;
        this.slideTimer.Tick += new System.EventHandler((sender, e) =>
        {
            if (this.frames == null)
            {
                return;
            }
            if (this.slide == null)
            {
                return;
            }
            int next = (this.index + 1) % this.slide.GetLength(0);
            if (next != this.index)
            {
                this.DisplayImages(next);
            }
        });
        // 
        // ThumbnailGallery
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.AutoValidate = System.Windows.Forms.AutoValidate.Disable;
        this.BackColor = System.Drawing.SystemColors.Window;
        this.CausesValidation = false;
        this.Controls.Add(this.messageBox);
        this.Controls.Add(this.imagesPanel);
        this.DoubleBuffered = true;
        this.Name = "VideoSummaryCloud";
        this.Size = new System.Drawing.Size(343, 438);
        this.ResumeLayout(false);
        this.PerformLayout();

    }
    #endregion
}
