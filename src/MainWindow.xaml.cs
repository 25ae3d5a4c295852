/*
 * Lets the user build a list of .avi recordings and mix their soundtracks into one MP3. Adding a
 * video appends its path to sourceFiles and redraws the list through UpdateView, whose remove
 * buttons delete entries the same way. Export copies the list and works on a pool thread. There
 * each video is converted to a temporary 44100 Hz WAV, read with Wave.ReadFrom and trimmed of
 * silence by ExtractActualBody. The parts are then summed sample by sample, clipped to 16 bits,
 * written as a temporary WAV and converted to the chosen MP3 file.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MediaToolkit;
using MediaToolkit.Model;
using MediaToolkit.Options;
using System;

namespace Mabocchi
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Paths of the listed videos in the order they were added; the add handler keeps them free
        /// of duplicates, UpdateView draws them and export reads a snapshot of them.
        /// </summary>
        private IList<string> sourceFiles = new List<string>();
        public MainWindow()
        {
            InitializeComponent();
        }

        private void buttonAdd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only .avi files are offered, starting in a video folder under My Documents.
                OpenFileDialog dialog = new OpenFileDialog();
                dialog.Title = "ソロ演奏を録画した動画を選択してください";
                dialog.Filter = "動画ファイル|*.avi";
                dialog.InitialDirectory = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "マビノギ"), "動画");
                if (dialog.ShowDialog(this) == true)
                {
                    // Duplicates are found by exact string equality of the full path.
                    if(sourceFiles.Contains(dialog.FileName))
                    {
                        MessageBox.Show(this, "この動画は既にリストアップされています", "失敗", MessageBoxButton.OK);
                        return;
                    }
                    sourceFiles.Add(dialog.FileName);
                    UpdateView();
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, exception.Message, "エラー", MessageBoxButton.OK);
            }
        }

        private async void buttonExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveFileDialog dialog = new SaveFileDialog();
                dialog.Title = "合奏音を出力する先を指定してください";
                dialog.Filter = "MP3|*.mp3";
                dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                if (dialog.ShowDialog(this) == true)
                {
                    progressBar.Visibility = Visibility.Visible;
                    // The task works on a copy, so adding or removing a video meanwhile is safe.
                    var files = sourceFiles.ToList();
                    // Conversion and mixing run on a pool thread so the window keeps responding;
                    // every UI update inside goes through Dispatcher.Invoke because the controls
                    // belong to the UI thread.
                    await Task.Run(() =>
                    {
                        List<(short[] Left, short[] Right)> solos = new List<(short[] Left, short[] Right)>();
                        foreach (string file in files)
                        {
                            Dispatcher.Invoke(() => textStatus.Text = Path.GetFileNameWithoutExtension(file) + "を処理しています...");
                            // Each video gets its own randomly named temporary WAV, which the
                            // finally block deletes whether or not conversion or reading succeeds.
                            string temppath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".wav");
                            try
                            {
                                var source = new MediaFile { Filename = file };
                                var target = new MediaFile { Filename = temppath };
                                using (var engine = new MediaToolkit.Engine())
                                    engine.Convert(source, target, new ConversionOptions { AudioSampleRate = AudioSampleRate.Hz44100 });

                                // Trimming silence from both ends lines every part up at its first
                                // audible frame, so all parts start together at index 0 when they
                                // are summed.
                                solos.Add(ExtractActualBody(Wave.ReadFrom(temppath)));
                            }
                            finally
                            {
                                File.Delete(temppath);
                            }
                        }

                        Dispatcher.Invoke(() => textStatus.Text = "合奏音を合成しています...");
                        // Max throws on an empty sequence, so exporting with no listed videos
                        // fails here, and the awaited task hands the exception to the catch below.
                        int max = solos.Max(p => Math.Max(p.Left.Length, p.Right.Length));
                        // Sums are kept in double so that several loud parts can add up without
                        // wrapping during accumulation, and are clipped to the 16-bit range below.
                        // A shorter solo simply stops contributing after its own length.
                        double[] left = new double[max];
                        double[] right = new double[max];

                        // Example: solos of 3 and 5 frames give max 5, so indices 3 and 4 receive
                        // only the longer solo's samples.
                        foreach (var item in solos)
                        {
                            for (int i = 0; i < item.Left.Length; i++)
                                left[i] += item.Left[i];
                            for (int i = 0; i < item.Right.Length; i++)
                                right[i] += item.Right[i];
                        }

                        // Clamps each sum to -32768..32767 before the cast; for instance three
                        // parts of 20000 at one index sum to 60000 and become 32767.
                        var leftData = new short[left.Length];
                        for (int i = 0; i < leftData.Length; i++)
                            leftData[i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, left[i]));

                        var rightData = new short[right.Length];
                        for (int i = 0; i < rightData.Length; i++)
                            rightData[i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, right[i]));

                        var wave = new Wave
                        {
                            BodyLeft = leftData,
                            BodyRight = rightData,
                        };
                        // The header must be rebuilt after the bodies are set, because the
                        // constructor sized it for empty bodies. Each source was converted at
                        // 44100 Hz above.
                        wave.InitHeaderByBody(44100);

                        // A second temporary WAV holds the mix only until the MP3 conversion ends,
                        // and it is deleted even if that conversion fails.
                        var temppath2 = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".wav");
                        try
                        {
                            // Only the writer's underlying stream is used; disposing the writer
                            // closes the file so the converter can open it next.
                            using (StreamWriter writer = new StreamWriter(temppath2))
                            {
                                wave.WriteTo(writer.BaseStream);
                                writer.BaseStream.Flush();
                            }

                            var source = new MediaFile { Filename = temppath2 };
                            var target = new MediaFile { Filename = dialog.FileName };
                            using (var engine = new MediaToolkit.Engine())
                                engine.Convert(source, target, new ConversionOptions { AudioBitRate = 160000, AudioSampleRate = AudioSampleRate.Hz44100 });
                        }
                        finally
                        {
                            File.Delete(temppath2);
                        }

                        // Status text and progress bar are reset here only on success; on failure
                        // the catch below hides the bar and shows the message.
                        Dispatcher.Invoke(() =>
                        {
                            textStatus.Text = "完了しました．";
                            progressBar.Visibility = Visibility.Hidden;
                        });
                    });
                }
            }
            catch (Exception exception)
            {
                // The task is awaited, so failures inside it are reported here as well.
                progressBar.Visibility = Visibility.Hidden;
                MessageBox.Show(this, exception.Message, "エラー", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Returns copies of both channels with leading and trailing frames dropped where left and
        /// right are both zero; a zero on one channel alone keeps the frame. Example: left
        /// [0,0,5,0] and right [0,3,0,0] give start 1 and end 2, so frames 1 and 2 are kept. Both
        /// loops index right by left's positions, so equal channel lengths are expected, as
        /// ReadFrom produces.
        /// </summary>
        private (short[] Left, short[] Right) ExtractActualBody(Wave wave)
        {
            var left = wave.BodyLeft.ToArray();
            var right = wave.BodyRight.ToArray();

            int start, end;
            for (start = 0; start < left.Length && left[start] == 0 && right[start] == 0; start++) ;
            for (end = left.Length - 1; end >= 0 && left[end] == 0 && right[end] == 0; end--) ;

            if (start <= end)
            {
                var newLeft = new short[end - start + 1];
                Array.Copy(left, start, newLeft, 0, newLeft.Length);

                var newRight = new short[end - start + 1];
                Array.Copy(right, start, newRight, 0, newRight.Length);

                return (newLeft, newRight);
            }
            // All-silent input leaves start past end, and a single zero frame is returned so that
            // every solo still has at least one frame.
            return (new short[1], new short[1]);
        }

        /// <summary>
        /// Rebuilds the whole list display from sourceFiles, so it has to run after each change to
        /// the list.
        /// </summary>
        private void UpdateView()
        {
            panelSources.Children.Clear();

            foreach(var source in sourceFiles)
            {
                var text = new TextBlock() { Text = "● " + Path.GetFileNameWithoutExtension(source), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(text, 0);

                // Tag carries this row's path; the click handler reads it back from the sender,
                // removes that path and redraws.
                var remove = new RoundButton() { Content = "このリストから削除", Width = 150, Height = 25, Tag = source };
                Grid.SetColumn(remove, 2);
                remove.Click += (s, e) =>
                {
                    sourceFiles.Remove((string)((Button)s).Tag);
                    UpdateView();
                };

                // Three columns: the name sized to its content, a star column that takes the
                // remaining width, and the button at the right edge.
                var item = new Grid();
                item.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                item.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                item.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                item.Children.Add(text);
                item.Children.Add(remove);

                panelSources.Children.Add(item);
                // An empty panel 10 units high spaces the rows apart.
                panelSources.Children.Add(new StackPanel { Height = 10 });
            }
        }
    }
}
