/*
 * Shows a step-by-step tutorial whose pages are the files data/tutN.rtf, numbered from 0, with a
 * horizontal scroll bar for moving between pages. Each page displays the newest tutN.png whose
 * number is at or below the page. The button opens the newest tutN.xml at or below the current
 * page through Program.window. The static currentPage is updated on every page load and read at
 * form load, so a reopened dialog resumes where the last one stopped.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

using MelsaTor;

namespace Sil3D
{
  public class TutorialDialog : Form
    {
      private IContainer components;
      private HScrollBar tutorialPageScrollBar;
      private Label pageLabel;
      private PictureBox tutorialPictureBox;
      private RichTextBox tutorialTextBox;
      private Button loadCompletedStepButton;

      /// <summary>
      /// Static, so the value outlives any single dialog instance.
      /// </summary>
      public static int currentPage;

      protected override void Dispose(bool disposing)
        {
          if (disposing && components != null)
              components.Dispose();
          base.Dispose(disposing);
        }

      private void InitializeComponent()
        {
          tutorialTextBox = new RichTextBox();
          tutorialPageScrollBar = new HScrollBar();
          pageLabel = new Label();
          tutorialPictureBox = new PictureBox();
          loadCompletedStepButton = new Button();
          ((ISupportInitialize)tutorialPictureBox).BeginInit();
          SuspendLayout();
          // 
          // tutorialTextBox
          // 
          tutorialTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
          tutorialTextBox.BackColor = Color.White;
          tutorialTextBox.Location = new Point(0, 0);
          tutorialTextBox.Name = "tutorialTextBox";
          tutorialTextBox.ReadOnly = true;
          tutorialTextBox.Size = new Size(384, 414);
          tutorialTextBox.TabIndex = 0;
          tutorialTextBox.Text = "";
          // 
          // tutorialPageScrollBar
          // 
          tutorialPageScrollBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
          tutorialPageScrollBar.LargeChange = 1;
          tutorialPageScrollBar.Location = new Point(0, 422);
          tutorialPageScrollBar.Name = "tutorialPageScrollBar";
          tutorialPageScrollBar.Size = new Size(663, 24);
          tutorialPageScrollBar.TabIndex = 1;
          tutorialPageScrollBar.Scroll += new ScrollEventHandler(tutorialPageScrollBar_Scroll);
          // 
          // pageLabel
          // 
          pageLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
          pageLabel.Location = new Point(608, 391);
          pageLabel.Name = "pageLabel";
          pageLabel.Size = new Size(54, 24);
          pageLabel.TabIndex = 2;
          pageLabel.Text = "0";
          pageLabel.TextAlign = ContentAlignment.MiddleRight;
          // 
          // tutorialPictureBox
          // 
          tutorialPictureBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
          tutorialPictureBox.Location = new Point(392, 24);
          tutorialPictureBox.Name = "tutorialPictureBox";
          tutorialPictureBox.Size = new Size(262, 366);
          tutorialPictureBox.SizeMode = PictureBoxSizeMode.Zoom;
          tutorialPictureBox.TabIndex = 3;
          tutorialPictureBox.TabStop = false;
          // 
          // loadCompletedStepButton
          // 
          loadCompletedStepButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
          loadCompletedStepButton.Location = new Point(456, 392);
          loadCompletedStepButton.Name = "loadCompletedStepButton";
          loadCompletedStepButton.Size = new Size(136, 24);
          loadCompletedStepButton.TabIndex = 4;
          loadCompletedStepButton.Text = "Load completed step";
          loadCompletedStepButton.UseVisualStyleBackColor = true;
          loadCompletedStepButton.Click += new EventHandler(loadCompletedStepButton_Click);
          // 
          // TutorialDialog
          // 
          AutoScaleDimensions = new SizeF(6f, 13f);
          AutoScaleMode = AutoScaleMode.Font;
          ClientSize = new Size(663, 446);
          Controls.Add(loadCompletedStepButton);
          Controls.Add(tutorialPictureBox);
          Controls.Add(pageLabel);
          Controls.Add(tutorialPageScrollBar);
          Controls.Add(tutorialTextBox);
          FormBorderStyle = FormBorderStyle.SizableToolWindow;
          Name = "TutorialDialog";
          Text = "Sil3D Tutorial";
          Load += new EventHandler(TutorialDialog_Load);
          ((ISupportInitialize)tutorialPictureBox).EndInit();
          ResumeLayout(false);
        }

      public TutorialDialog()
        {
          InitializeComponent();
        }

      private void TutorialDialog_Load(object sender, EventArgs e)
        {
          string[] tutorialFiles = Directory.GetFiles(@"data/", "tut*.rtf");

          tutorialPageScrollBar.Minimum = 0;
          // With five tut*.rtf files the range is 0 to 4. The LargeChange of 1 lets the user
          // actually reach Maximum.
          tutorialPageScrollBar.Maximum = tutorialFiles.Length - 1;

          pageLabel.Text = (tutorialPageScrollBar.Value + 1) + " / " + (tutorialPageScrollBar.Maximum + 1);

          LoadPage(currentPage);
        }
      public void LoadPage(int page)
        {
          string file = @"data/tut" + page + ".rtf";

          tutorialTextBox.Rtf = Tools.ReadEntireFile(file);

          // A programmatic Value change does not raise Scroll, so this cannot re-enter LoadPage.
          tutorialPageScrollBar.Value = page;

          pageLabel.Text = (tutorialPageScrollBar.Value + 1) + " / " + (tutorialPageScrollBar.Maximum + 1);

          string[] tutorialImageFiles = Directory.GetFiles(@"data/", "tut*.png");

          int bestPicture = -1;
          
          // Keeps the highest matching number. For example, on page 3 with only tut0.png and
          // tut2.png, bestPicture ends at 2. With no match, the previous image stays.
          for (int i = 0; i <= page; i++)
              if (tutorialImageFiles.Any(s => s.EndsWith("tut" + i + ".png")))
                  bestPicture = i;

          if (bestPicture != -1)
              tutorialPictureBox.ImageLocation = @"data/tut" + bestPicture + ".png";

          currentPage = page;
        }
      private void tutorialPageScrollBar_Scroll(object sender, ScrollEventArgs e)
        {
          LoadPage(tutorialPageScrollBar.Value);
        }
      private void loadCompletedStepButton_Click(object sender, EventArgs e)
        {
          string[] tutorialFiles = Directory.GetFiles(@"data/", "tut*.xml");

          int bestTut = -1;
          // Same search as the images: the last saved step at or before the current page.
          for (int i = 0; i <= currentPage; i++)
              if (tutorialFiles.Any(s => s.EndsWith("tut" + i + ".xml")))
                  bestTut = i;

          if (bestTut != -1)
              Program.window.Open(@"data/tut" + bestTut + ".xml");
        }
    }
}
