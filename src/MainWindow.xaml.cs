/*
 * A WPF window lets the user open a cell file, which is either plain text or gzip-compressed, and
 * split it into blocks called cells. The user then writes one chosen cell to a temporary file and
 * starts an external viewer on that file. MainWindow only handles the buttons and the combo box,
 * and hands all file and process work to one AppManager. That AppManager holds the parsed cells,
 * the chosen background colour and whether the temporary file exists. The expected order is open
 * (OpenCellFile), then write a cell (WriteSingleCell), then launch (CreateDocsDirectory then
 * LaunchViewer), and the enabled buttons enforce it. Closing the window calls AppClose to delete
 * the temporary file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CellViewerUI.Properties;
using System.Reflection;
using System.Collections.Concurrent;
using Microsoft.Win32;

namespace CellViewerUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Owns all parsed file state; created once per window, so reopening a file replaces its
        /// cells instead of creating a new manager.
        /// </summary>
        private AppManager mainApp;
        /// <summary>
        /// When false, the next SelectionChanged only arms the flag, so filling the combo box does
        /// not write a cell by itself; once true, each user selection writes that cell immediately.
        /// </summary>
        private Boolean comboBoxInit = false;
        public MainWindow()
        {
            InitializeComponent();
            // Appends the executing assembly's version number to the label text.
            LabelCopyright.Content = "Copyright © TelriVio Limited 2020 v" + Assembly.GetExecutingAssembly().GetName().Version;
            mainApp = new AppManager();
        }

        private void BtnExit_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void MainWindow_Closing(object sender, EventArgs e)
        {
            mainApp.AppClose();
        }

        private void Text1_Keydown(object sender, RoutedEventArgs e)
        {
        }


        /// <summary>
        /// Converts the System.Drawing colour from the WinForms dialog into a WPF colour for the
        /// preview rectangle, and keeps the original for the -bgcolour argument built in
        /// LaunchViewer; cancelling changes neither.
        /// </summary>
        private void BtnColour_Click(object sender, RoutedEventArgs e)
        {
            // Configure color picker
            var dialog = new System.Windows.Forms.ColorDialog();
            SolidColorBrush b = new SolidColorBrush();
            // Open color picker and get chosen color
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                System.Drawing.Color c = dialog.Color;
                b.Color = System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
                Rect1.Fill = b;
                mainApp.BgColor = c;
            }
        }

        private void BtnOpen_Click(object sender, RoutedEventArgs e)
        {

            // Configure open file dialog box
            var dialog = new System.Windows.Forms.OpenFileDialog
            {
                Filter = "TelriVio Files(*.pXt;*.telriVio)|*.pXt;*.telriVio|All Files(*.*)|*.*", // Filter files by extension
                CheckFileExists = true
            };
            // Show open file dialog box
            StatusLabel.Content = "Opening unit cell file...";
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // Open document
                Text1.Text = dialog.FileName;
                string filename = dialog.FileName;

                // OpenCellFile has already shown its own error message, so only the cursor needs
                // restoring here.
                if(!mainApp.OpenCellFile(filename)) { Mouse.OverrideCursor = Cursors.Arrow; return; }
                comboBoxInit = false;
                Combo1.Items.Clear();
                if (mainApp.GetCellCount() > 0)
                {
                    MessageBox.Show("Cells found: " + mainApp.GetCellCount(), "TelriVio Cell Viewer", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }else
                {
                    // Returning here leaves the combo box empty and the launch and write buttons
                    // in whatever state they were in before.
                    MessageBox.Show("No cells found. Please select another file.", "TelriVio Cell Viewer", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    Mouse.OverrideCursor = Cursors.Arrow;
                    return;
                }
                // Labels are 1-based ("Cell: 1" for three cells up to "Cell: 3"), while the combo
                // index stays 0-based and matches the index into the cell list used by
                // WriteSingleCell.
                for(int i = 1; i <= mainApp.GetCellCount();i++)
                {
                    String s = "Cell: " + i;
                    ComboBoxItem item = new ComboBoxItem() { Content = s };
                    Combo1.Items.Add(item);
                }
                // Clearing the items above can raise SelectionChanged and set the flag true again,
                // so it is reset here before selecting index 0.
                comboBoxInit = false;
                Combo1.SelectedIndex = 0;
                // Runs after the SelectionChanged handler disabled this button, so the write
                // button ends up enabled for the first cell.
                BtnCellNum.IsEnabled = true;
                BtnLaunch.IsEnabled = false;
                StatusLabel.Content = "Unit cell file loaded.";
                Mouse.OverrideCursor = Cursors.Arrow;
            }else
            {
                StatusLabel.Content = "Ready...";
            }
        }

        private void BtnCellNum_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            StatusLabel.Content = "Writing selected cell file.";
            // Writes the cell at the combo box's current index; failure messages come from
            // WriteSingleCell itself.
            if (!mainApp.WriteSingleCell(Combo1.SelectedIndex))
            {
                StatusLabel.Content = "Writing selected cell file failed.";
                Mouse.OverrideCursor = Cursors.Arrow;
                return;
            }
            // Launch becomes available only after a cell file exists on disk.
            BtnLaunch.IsEnabled = true;
            BtnCellNum.IsEnabled = false;
            StatusLabel.Content = "Selected cell ready.";
            Mouse.OverrideCursor = Cursors.Arrow;
        }

        private void BtnLaunch_Click(object sender, RoutedEventArgs e)
        {
            // The viewer's -pathout argument points at this directory, so it must exist first; the
            // error box was already shown on failure.
            if (!mainApp.CreateDocsDirectory()) { return; }

            StatusLabel.Content = "Launching viewer.";
            Mouse.OverrideCursor = Cursors.Wait;
            if (!mainApp.LaunchViewer())
            {
                StatusLabel.Content = "Cell viewer launch failed.";
                Mouse.OverrideCursor = Cursors.Arrow;
                return;
            }
            // Launch is disabled again, so a new viewer needs another write, for example by
            // choosing a cell in the combo box.
            BtnLaunch.IsEnabled = false;
            StatusLabel.Content = "Unit cell file loaded.";
            Mouse.OverrideCursor = Cursors.Arrow;

        }

        private void Combo1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (comboBoxInit)
            {
                BtnCellNum_Click(sender, e);
            }
            comboBoxInit = true;
            // Forces launching through the written file: after any selection change, write is
            // disabled until a new file is opened.
            BtnCellNum.IsEnabled = false;
        }
    }

    internal class AppManager
    {
        private string baseFileName = "";
        private List<string> baseFileLines = new List<string>();
        /// <summary>
        /// Holds 1-based line numbers of a block's opening and closing lines; null means that
        /// marker has not yet been seen for the current block.
        /// </summary>
        struct FileMarker { public long? Start { get; set; } public long? End { get; set; } };
        private List<FileMarker> baseFileMarkers = new List<FileMarker>();
        private List<List<string>> baseFileCells = new List<List<string>>();
        /// <summary>
        /// GetTempPath returns a path ending in a separator, so file names are appended directly.
        /// </summary>
        private string tempdirectory = Path.GetTempPath();
        /// <summary>
        /// A subfolder of the user's Documents folder, passed to the viewer as its output path.
        /// </summary>
        private string pxDocsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\TelriVio";
        private bool tempcellcreated = false;
        public System.Drawing.Color BgColor { get; set; }

        public AppManager()
        {
            this.BgColor = System.Drawing.Color.White;
        }

        public void AppClose()
        {
            // Deletes only when a write succeeded during this session.
            if (tempcellcreated)
                File.Delete(tempdirectory + "single-cell-out.telriVio");
            tempcellcreated = false;
        }

        /// <summary>
        /// Only files whose extension is exactly ".pXt" (case-sensitive) are gunzipped; every other
        /// file is read as raw text. Other exception types are not caught here and propagate to the
        /// caller.
        /// </summary>
        public bool OpenCellFile(string filename)
        {
            Boolean failed = false;

            baseFileName = filename;

            //Try to decompress if pXt file
            if (Path.GetExtension(filename) == ".pXt")
            {
                try
                {
                    MemoryStream newstream = new MemoryStream(Decompress(File.ReadAllBytes(filename)));
                    ReadInStreamLines(newstream);
                }catch (Exception e) when (e is IOException || e is InvalidDataException)
                {
                    MessageBox.Show("Error decompressing .pXt file: " + e.Message, "TelriVio CellViewerUI", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    failed = true;
                }
            }else
            {
                try
                {
                    MemoryStream newstream = new MemoryStream(File.ReadAllBytes(filename));
                    ReadInStreamLines(newstream);
                }
                catch (IOException e)
                {
                    MessageBox.Show("Error reading file: " + e.Message, "TelriVio CellViewerUI", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    failed = true;
                }
            }
            if (failed) { return false; }
            return true;
        }

        private void ReadInStreamLines(MemoryStream stream)
        {
            //Getting the lines and markers
            long lineno = 0;
            FileMarker markers = new FileMarker();
            List<String> lines = new List<string>();

            markers.Start = null;
            markers.End = null;
            StreamReader inreader = new StreamReader(stream);
            // Clears the previous file's results so that a reopened file replaces the old cells.
            baseFileCells.Clear();
            baseFileLines.Clear();
            baseFileMarkers.Clear();
            do
            {
                string currentline = inreader.ReadLine();
                // An empty stream breaks out on the first pass and yields zero cells.
                if (currentline == null) { break; }
                lineno++;
                baseFileLines.Add(currentline);

                // "/Building" also contains "Building", so the slash form is excluded here and
                // handled as a closing marker below. All matches are case-sensitive substring
                // tests.
                if (((currentline.Contains("Building")) & (!currentline.Contains("/Building"))) ||
                    ((currentline.Contains("Wetting")) & (!currentline.Contains("/Wetting"))) ||
                    ((currentline.Contains("Permeability")) & (!currentline.Contains("/Permeability"))))
                {
                    markers.Start = lineno;
                }
                else if ((currentline.Contains("/Building")) ||
                        (currentline.Contains("/Wetting")) ||
                        (currentline.Contains("/Permeability")))
                {
                    markers.End = lineno;
                }

                //Keep track of lines between markers
                if ((markers.Start != null) && (markers.End == null))
                {
                    lines.Add(currentline);
                }
                // A nullable comparison that is true only on the closing line itself, which the
                // check above skips because End is already set.
                if (markers.End == lineno)
                {
                    lines.Add(currentline);
                }

                //Start and end found!
                if ((markers.Start != null) && (markers.End != null))
                {
                    //Copy lines
                    List<String> cell = new List<String>();
                    // The lines are copied because the collecting list is cleared and reused for
                    // the next cell.
                    foreach (string cellline in lines)
                    {
                        cell.Add(cellline);
                    }
                    // FileMarker is a struct, so Add stores a copy and the reset below does not
                    // change the stored entry.
                    baseFileMarkers.Add(markers);
                    baseFileCells.Add(cell);
                    markers.Start = null;
                    markers.End = null;
                    lines.Clear();
                }

            } while (inreader.EndOfStream != true);
        }

        /// <summary>
        /// Overwrites the same temporary file on each call, so only the most recently written cell
        /// is available to the viewer.
        /// </summary>
        public Boolean WriteSingleCell(int index)
        {
            try
            {
                // StreamWriter with only a path replaces any existing file and writes UTF-8.
                StreamWriter writer = new StreamWriter(tempdirectory + "single-cell-out.telriVio");
                foreach(String line in baseFileCells[index])
                {
                    writer.WriteLine(line);
                }
                writer.Close();
                tempcellcreated = true;
            }
            catch (IOException e)
            {
                MessageBox.Show("Error writing selected cell file: " + e.Message, "TelriVio CellViewerUI", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reports success when the folder already exists; only IOException from creation is turned
        /// into a message and false.
        /// </summary>
        public Boolean CreateDocsDirectory()
        {
            if (!Directory.Exists(pxDocsDirectory))
            {
                try
                {
                    Directory.CreateDirectory(pxDocsDirectory);
                }catch (IOException e)
                {
                    MessageBox.Show("Error creating Documents\\TelriVio directory: " + e.Message, "TelriVio CellViewerUI", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// With the default white background this builds arguments of the form -bgcolour
        /// 255,255,255 -filefullpath "…single-cell-out.telriVio" -pathout "…" -texturepath
        /// Random.png. The quotes keep paths containing spaces intact.
        /// </summary>
        public Boolean LaunchViewer()
        {
            String filename = "\"" + tempdirectory + "\\single-cell-out.telriVio\"";
            string filefullpatharg = " -filefullpath " + filename;
            string pathoutarg = " -pathout \"" + pxDocsDirectory + "\"";
            string texturepatharg = " -texturepath Random.png";


            //Launch the viewer
            System.Diagnostics.Process viewer = new System.Diagnostics.Process();
            // A relative path, so the executable is looked up relative to the process's current
            // directory.
            viewer.StartInfo.FileName = "CellViewer\\CellViewer.exe";
            viewer.StartInfo.Arguments = "-bgcolour " + BgColor.R + "," + BgColor.G + "," + BgColor.B + filefullpatharg + pathoutarg + texturepatharg;
            try
            {
                // Win32Exception is raised, for example, when the executable cannot be found; the
                // viewer is not waited on.
                viewer.Start();
            }catch (System.ComponentModel.Win32Exception e)
            {
                MessageBox.Show("Error launching cell viewer: " + e.Message, "TelriVio CellViewerUI", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
            return true;
        }



        /// <summary>
        /// Counts only completed opening-to-closing blocks; an opening line without a closing line
        /// adds nothing.
        /// </summary>
        public int GetCellCount()
        {
            return (baseFileCells.Count());
        }

        /// <summary>
        /// Reads the gzip stream in 4096-byte chunks until Read returns 0 and collects them in
        /// memory. Input that is not valid gzip raises InvalidDataException, which OpenCellFile
        /// catches.
        /// </summary>
        static byte[] Decompress(byte[] gzip)
        {
            // Create a GZIP stream with decompression mode.
            // ... Then create a buffer and write into while reading from the GZIP stream.
            using (GZipStream stream = new GZipStream(new MemoryStream(gzip), CompressionMode.Decompress))
            {
                const int size = 4096;
                byte[] buffer = new byte[size];
                using (MemoryStream memory = new MemoryStream())
                {
                    int count = 0;
                    do
                    {
                        count = stream.Read(buffer, 0, size);
                        if (count > 0)
                        {
                            memory.Write(buffer, 0, count);
                        }
                    }
                    while (count > 0);
                    return memory.ToArray();
                }
            }
        }
    }

}
