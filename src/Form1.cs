/*
 * Pulls the images packed inside zip-based Office documents into an Excel workbook, one picture
 * per worksheet. The user builds a deduplicated list of input files with the Add and Clear
 * buttons, and the Extract button runs go. go unzips each file into its own folder under a temp
 * directory, finds images by extension through FilterFiles, scales each one to fit a 528 by 540
 * box and places it on a worksheet through Excel interop. An output workbook already in the
 * working directory is reopened, so repeated runs add sheets to it, and the temp directory is
 * deleted at the end. Progress goes to the read-only log box through printLog.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Workbook = Microsoft.Office.Interop.Excel.Workbook;

namespace uncropped
{
    public class Form1 : Form
    {
        /// <summary>
        /// Both names are relative, so they resolve against the process's current directory.
        /// </summary>
        private const string tempDir = "temp";
        private const string excelFile = "uncropped_out.xls";
        
        private static string sAboutText = "This app is the property of Galvavo. No one may use or distribute this app or any derivative works in any form for commercial purposes. Examples of commercial purposes would be running business operations, licensing,leasing or selling the app or distributing the app or its content for use with commercial products. You must not (or assist others to) access, use, copy, adapt, modify, prepare derivative works based upon,distribute, license, sublicense, transfer, display, perform, or otherwise exploit the app in impermissible or unauthorized manners, or in ways that burden, impair, or harm the app systems,our users, or others. No one may resell or lease this app. No one may copy, modify, distribute, transmit, display, reproduce, publish, license, create derivative works from, link to or frame in another website, use on any other website, transfer or sell this app in whole or in part either voluntarily or by operation of law.";

        private System.Windows.Forms.Button bttnAdd;
        private System.Windows.Forms.ListBox listBox1;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.Button bttnExtract;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button bttnClear;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.LinkLabel linkLabel1;
        private IContainer components;

        /// <summary>
        /// Matched as plain, case-insensitive suffixes of the full path, without a leading dot.
        /// </summary>
        private string[] exts = { "jpg", "jpeg", "png", "bmp", "gif", "wmf" };
        /// <summary>
        /// Holds the real file list and removes duplicates; listBox1 is rebuilt from it on each
        /// add.
        /// </summary>
        private HashSet<string> selectedFiles = new HashSet<string>();

        public Form1()
        {
            this.InitializeComponent();
            this.InitializeOpenFileDialog();
        }

        private void InitializeOpenFileDialog()
        {
            this.openFileDialog1.InitialDirectory = System.Environment.CurrentDirectory;
            // The first entry lists the Office package formats and the second allows any file.
            this.openFileDialog1.Filter = "Office Files(*.docx; *.dotx; *.xlsx; *.xltx; *.pptx; *.potx; *.ppsx; *sldx)|*.docx; *.dotx; *.xlsx; *.xltx; *.pptx; *.potx; *.ppsx; *sldx |All files(*.*) | *.*";
        }

        private void go()
        {
            var items = listBox1.Items;
            if (items.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show("No files selected", "Uncropped Data Viewer - Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            printLog("process started");
            // True only when the workbook was just created, so that the first image reuses its
            // existing first sheet instead of adding another.
            var new_book = true;
            if (!System.IO.Directory.Exists(tempDir)) System.IO.Directory.CreateDirectory(tempDir);
            Microsoft.Office.Interop.Excel.Application excel = new Microsoft.Office.Interop.Excel.Application();
            Microsoft.Office.Interop.Excel.Workbook oBook;
            if (!System.IO.File.Exists(excelFile))
                oBook = excel.Workbooks.Add(System.Reflection.Missing.Value);
            else
            {
                // Appending to the existing output keeps the sheets from earlier runs.
                oBook = excel.Workbooks.Open(Path.Combine(Environment.CurrentDirectory, excelFile));
                new_book = false;
            }
            Microsoft.Office.Interop.Excel.Worksheet oSheet;
            foreach (var item in items)
            {
                try
                {
                    // A fresh GUID folder per input keeps the contents of different packages apart
                    // inside tempDir.
                    string path = System.IO.Path.Combine(tempDir, Path.GetFileNameWithoutExtension(Guid.NewGuid().ToString()));
                    try
                    {
                        ZipFile.ExtractToDirectory(item.ToString(), path);
                    }
                    catch
                    {
                        // Any extraction error lands here and processing carries on with whatever
                        // the folder holds.
                        printLog("Directory '" + Path.GetFileName(path) + "' already exists");
                    }
                    var imageFiles = FilterFiles(path).ToList();
                    foreach (var file in imageFiles)
                    {
                        float scale;
                        // These are declared inside the loop, so every image starts again from the
                        // full box.
                        float maxWidth = 528;
                        float maxHeight = 540;

                        //sizes
                        using (System.Drawing.Image image = System.Drawing.Image.FromFile(file))
                        {
                            // The longer side is fitted and the other is scaled to match. For a
                            // 1000x2000 portrait, scale = 540/2000 = 0.27, giving 270x540. For a
                            // 1056x800 landscape, scale = 528/1056 = 0.5, giving 528x400. A square
                            // image takes the else branch and fills the width.
                            if (image.Height > image.Width)
                            {
                                scale = (maxHeight / image.Height);
                                maxWidth = (image.Width * scale);
                            }
                            else
                            {
                                scale = (maxWidth / image.Width);
                                maxHeight = (image.Height * scale);
                            }
                        }
                        if (new_book)
                        {
                            oSheet = oBook.Sheets[1];
                            new_book = false;
                        }
                        else
                            oSheet = excel.Worksheets.Add(After: oBook.Sheets[oBook.Sheets.Count]);
                        // The path is made absolute because tempDir is relative. The picture is
                        // embedded (not linked) at the sheet's top-left corner with the computed
                        // size.
                        oSheet.Shapes.AddPicture(Path.Combine(Environment.CurrentDirectory, file), MsoTriState.msoFalse, MsoTriState.msoCTrue, 0, 0, maxWidth, maxHeight);
                    }
                    printLog(System.IO.Path.GetFileName(item.ToString()) + " succesfully processed");
                }
                catch
                {
                    // A failure here skips the rest of this input's images, but the images already
                    // placed stay in the workbook.
                    printLog(System.IO.Path.GetFileName(item.ToString()) + " processing failed");
                }
            }
            try
            {
                // xlExcel8 is the 97-2003 binary format, matching the .xls name. If the save
                // fails, the failure is logged and cleanup still runs.
                oBook.SaveAs(Path.Combine(Environment.CurrentDirectory, excelFile), XlFileFormat.xlExcel8);
            }
            catch
            {
                printLog("File 'uncropped_out.xls' couldn't be replaced");
            }
            oBook.Close(true);
            excel.Workbooks.Close();
            excel.Quit();
            // Releasing the wrappers lets the Excel process exit once Quit has been called.
            if (Marshal.IsComObject(excel))
            {
                Marshal.ReleaseComObject(oBook);
                Marshal.ReleaseComObject(excel);
            }
            printLog("process finished");

            // Runs last and removes every extracted folder together with their contents.
            Directory.Delete(tempDir, true);
        }

        public IEnumerable<string> FilterFiles(string path)
        {
            // Searches every subfolder, since packages keep media in nested folders.
            return System.IO.Directory.EnumerateFiles(path, "*.*", System.IO.SearchOption.AllDirectories).Where(file => exts.Any(x => file.EndsWith(x, StringComparison.OrdinalIgnoreCase)));
        }
	
        private void printLog(string msg)
        {
            textBox1.AppendText(formatLogString(msg));
            textBox1.AppendText(Environment.NewLine);
            // Moving the caret to the end and scrolling keeps the newest entry in view.
            textBox1.SelectionStart = textBox1.Text.Length;
            textBox1.ScrollToCaret();
        }

        private static string formatLogString(string msg)
        {
            // Prefixes the local time, with day first, to each entry.
            return DateTime.Now.ToString("dd-MM-yyy.HH:mm:ss") + "  " + msg;
        }

        #region Methods

        private void bttnAdd_Click(object sender, EventArgs e)
        {
            if (this.openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                // The dialog allows multiselect, and the set ignores paths that were already
                // added.
                foreach (String file in openFileDialog1.FileNames)
                    selectedFiles.Add(file);
                listBox1.Items.Clear();
                foreach (var item in selectedFiles)
                    listBox1.Items.Add(item);
                // Scrolls so the last entry shows.
                listBox1.TopIndex = listBox1.Items.Count - 1;
            }
        }
        private void bttnExtract_Click(object sender, EventArgs e)
        {
            go();
        }
	    #endregion

        private void bttnClear_Click(object sender, EventArgs e)
        {
            // Both collections are cleared so the display and the set stay in step.
            listBox1.Items.Clear();
            selectedFiles.Clear();
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            System.Windows.Forms.MessageBox.Show(this, sAboutText, @"Uncropped Image Revealer version 1.1");
        }

        #region Windows Form Designer generated code

        protected override void Dispose(bool disposing)
        {
            // components is disposed only on an explicit Dispose, not during finalization.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.bttnAdd = new System.Windows.Forms.Button();
            this.listBox1 = new System.Windows.Forms.ListBox();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.bttnExtract = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.bttnClear = new System.Windows.Forms.Button();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // bttnAdd
            // 
            this.bttnAdd.Location = new System.Drawing.Point(21, 19);
            this.bttnAdd.Name = "bttnAdd";
            this.bttnAdd.Size = new System.Drawing.Size(75, 23);
            this.bttnAdd.TabIndex = 0;
            this.bttnAdd.Text = "Add Files";
            this.bttnAdd.UseVisualStyleBackColor = true;
            this.bttnAdd.Click += new System.EventHandler(this.bttnAdd_Click);
            // 
            // listBox1
            // 
            this.listBox1.FormattingEnabled = true;
            this.listBox1.HorizontalScrollbar = true;
            this.listBox1.Location = new System.Drawing.Point(21, 83);
            this.listBox1.Name = "listBox1";
            this.listBox1.SelectionMode = System.Windows.Forms.SelectionMode.None;
            this.listBox1.Size = new System.Drawing.Size(378, 108);
            this.listBox1.TabIndex = 1;
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.Multiselect = true;
            // 
            // bttnExtract
            // 
            this.bttnExtract.Location = new System.Drawing.Point(312, 354);
            this.bttnExtract.Name = "bttnExtract";
            this.bttnExtract.Size = new System.Drawing.Size(87, 23);
            this.bttnExtract.TabIndex = 3;
            this.bttnExtract.Text = "Extract Images";
            this.bttnExtract.UseVisualStyleBackColor = true;
            this.bttnExtract.Click += new System.EventHandler(this.bttnExtract_Click);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(102, 24);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(297, 46);
            this.label1.TabIndex = 4;
            this.label1.Text = "Note: if your file/files have 1000’s of images, this may hinder the creation and/o" +
    "r use of the final result file. In such a case, just process one (or a smaller n" +
    "umber of) files at a time";
            // 
            // bttnClear
            // 
            this.bttnClear.Location = new System.Drawing.Point(21, 48);
            this.bttnClear.Name = "bttnClear";
            this.bttnClear.Size = new System.Drawing.Size(75, 23);
            this.bttnClear.TabIndex = 5;
            this.bttnClear.Text = "Clear Files";
            this.bttnClear.UseVisualStyleBackColor = true;
            this.bttnClear.Click += new System.EventHandler(this.bttnClear_Click);
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(21, 212);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ReadOnly = true;
            this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBox1.Size = new System.Drawing.Size(378, 126);
            this.textBox1.TabIndex = 6;
            // 
            // linkLabel1
            // 
            this.linkLabel1.AutoSize = true;
            this.linkLabel1.Location = new System.Drawing.Point(21, 354);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.Size = new System.Drawing.Size(35, 13);
            this.linkLabel1.TabIndex = 7;
            this.linkLabel1.TabStop = true;
            this.linkLabel1.Text = "About";
            this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(420, 393);
            this.Controls.Add(this.linkLabel1);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.bttnClear);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.bttnExtract);
            this.Controls.Add(this.listBox1);
            this.Controls.Add(this.bttnAdd);
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.Text = "Uncropped Data Viewer";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
    #endregion
}
