/*
 * Implements a borderless window for viewing reference pictures. Pictures dropped as files or web
 * links are kept as raw bytes in a static Data object, and each one has its own pan offset and
 * zoom. The current picture is shown in the Image named image, while thumbnails fill listImages.
 * Mouse handlers pan and zoom through the TranslateTransform and ScaleTransform inside image's
 * TransformGroup, and they write the result back to the current ImageRef so that ShowImage can
 * restore it later. The whole Data object, including window bounds and the topmost and lock flags,
 * is saved and loaded with BinaryFormatter, and loading goes through DataBinder. While data.Lock
 * is set, the input handlers return early and the toolbar and list are hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows; // class Window
using System.Windows.Controls; // class Image
using System.Windows.Media; // class ScaleTransform, TranslateTransform

using System.Windows.Media.Imaging; // class BitmapImage
using System.Windows.Input; // class MouseWheelEventArgs, MouseEventArgs, DragEventArgs
using System.Net; // class WebClient, DownloadDataCompletedEventArgs, DownloadProgressChangedEventArgs
using System.Security.Cryptography; //class SHA1CryptoServiceProvider
using System.Windows.Media.Animation; //class DoubleAnimation
using Microsoft.Win32;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;//dll
using System.Windows.Interop;
using System.Reflection;

namespace Reference_View
{
    public partial class MainWindow : Window
    {
        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// Extended window style bit that is OR-ed into the existing style in OnSourceInitialized,
        /// so clicking the window does not activate it.
        /// </summary>
        private const int WS_EX_NOACTIVATE = 134217728;
        /// <summary>
        /// Cursor position, in window coordinates, captured on left-button press over image.
        /// MouseMove measures the drag distance from this point.
        /// </summary>
        Point start;
        /// <summary>
        /// Translate offset of image at the moment of the press. Each MouseMove adds the cursor's
        /// travel since start to this offset, instead of adding small increments.
        /// </summary>
        Point origin;
        /// <summary>
        /// Panning in MouseMove is skipped while this is true. It is refreshed from cm.IsOpen on
        /// left-button release and by the context-menu handlers.
        /// </summary>
        bool cmOpen = false;
        BitmapImage biImg;
        WebClient webClient;
        DoubleAnimation animation;
        /// <summary>
        /// Shared state for pictures, window bounds and flags. OpenData replaces the whole instance
        /// with the deserialized one.
        /// </summary>
        static Data data = new Data();

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        public static extern IntPtr SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        /// <summary>
        /// The native window handle exists only after the source is initialized, so the style
        /// change is made here rather than in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            var helper = new WindowInteropHelper(this);
            // Reads the current extended style and adds the no-activate bit, so the other extended
            // style bits are kept.
            SetWindowLong(helper.Handle, GWL_EXSTYLE, GetWindowLong(helper.Handle, GWL_EXSTYLE) | WS_EX_NOACTIVATE);
        }

        /// <summary>
        /// While false, the next MouseEnter only resets it to true and skips the fade-in, and
        /// MouseLeave skips the fade-out.
        /// </summary>
        private bool _animate = true;
        public MainWindow()
        {
            InitializeComponent();

            Version ver = Assembly.GetExecutingAssembly().GetName().Version;

            string bit = " (32-Bit)";
            if (Environment.Is64BitProcess)
                bit = " (64-Bit)";

            // Shows the assembly version as major.minor.build plus the process bitness chosen
            // above.
            txtVersion.Text = "Версия v" + ver.Major.ToString() + "." + ver.Minor.ToString() + "." + ver.Build.ToString() + bit;

            // Adds TLS 1.1 and 1.2 to the enabled protocols, so HTTPS links work for both the HEAD
            // check and the WebClient download.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // The toolbar panel starts fully transparent and is faded in by Window_MouseEnter.
            sp.Opacity = 0;

            // Keeps txtImages in step with the picture count. OpenData subscribes again when it
            // swaps in a new collection.
            data.Images.CollectionChanged += Images_CollectionChanged;

            listImages.DataContext = data.Images;
        }

        private void Window_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (data.Lock)
                return;

            //конечно, такой алгоритм не подойдет для полноценной программки просмотра картинок, но для нашей цели сойдет

            var scale = (ScaleTransform)((TransformGroup)image.RenderTransform).Children.First(tr => tr is ScaleTransform);

            //для совсем маленьких image ограничиваем новый размер шагом изменения, а не размерами изображения
            int mn = 1;
            // Above 100% the step grows with the whole part of the scale. For example, at ScaleX
            // 2.5 the multiplier is 2, so each notch changes the scale by 0.1.
            if (scale.ScaleX > 1)
                mn = (int)scale.ScaleX;

            // Wheel up enlarges and wheel down shrinks. At ScaleX 0.18, a notch down would give
            // 0.13, which is below the 0.15 floor, so the change is refused.
            double val = e.Delta > 0 ? 0.05 * mn : -0.05 * mn;

            //минимальный размер
            if (scale.ScaleX + val < 0.15)
                return;

            // X and Y change by the same amount, so the aspect ratio is kept.
            scale.ScaleX += val;
            scale.ScaleY += val;

            //сохраняем zoom
            if (data.Images != null && data.Images.Count > 0)
                data.Images[data.IndexImage].Zoom = new Point(scale.ScaleX, scale.ScaleY);
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            if (data.Lock)
                return;

            if (e.LeftButton == MouseButtonState.Pressed && cmOpen == false)
            {
                if (e.OriginalSource is System.Windows.Controls.Image && (e.OriginalSource as System.Windows.Controls.Image).Name == "image")
                {
                    // The new offset equals origin plus the cursor's travel since the press. For
                    // example, with start (100,100), origin (10,0) and the cursor at (130,90), v
                    // is (-30,10) and the offset becomes (40,-10).
                    var translate = (TranslateTransform)((TransformGroup)image.RenderTransform).Children.First(tr => tr is TranslateTransform);
                    Vector v = start - e.GetPosition(this); //e.GetPosition выдает координаты курсора мыши
                                                            //перемешаем объект(ы) в необходимые координаты (x, y):
                    translate.X = origin.X - v.X;
                    translate.Y = origin.Y - v.Y;

                    //сохраняем Position
                    if (data.Images != null && data.Images.Count > 0)
                        data.Images[data.IndexImage].Position = new Point(translate.X, translate.Y);
                }
            }
        }

        /// <summary>
        /// Only a press on the picture itself starts a pan. Capturing the mouse keeps MouseMove
        /// events arriving even when the cursor leaves the picture during the drag.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) //на нажатие левой кнопки мыши пишем координаты курсора, указателя и указателя на transform
        {
            if (data.Lock)
                return;

            if (e.OriginalSource is System.Windows.Controls.Image && (e.OriginalSource as System.Windows.Controls.Image).Name == "image")
            {
                image.CaptureMouse(); //Sets mouse capture to the specified UIElement

                var translate = (TranslateTransform)((TransformGroup)image.RenderTransform).Children.First(tr => tr is TranslateTransform);

                start = e.GetPosition(this);
                origin = new Point(translate.X, translate.Y);
            }
        }

        private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (data.Lock)
                return;

            // Records whether the context menu is open at release time, so MouseMove does not pan
            // while the menu is being used.
            cmOpen = cm.IsOpen;

            if (e.OriginalSource is System.Windows.Controls.Image && (e.OriginalSource as System.Windows.Controls.Image).Name == "image")
            {
                image.ReleaseMouseCapture(); //Releases a mouse capture, which stops the capturing of mouse events.

                //точку клика не обновляем, для передвижения после отпуска кнопки, но "привязываться" к точке после отпуска
                //сделать трудно, отрабатывается "old" origin + точка нажатия кнопки
                //но и переделывать не вижу смысла - так привычней
            }
        }

        /// <summary>
        /// Makes index the current picture. It restores that picture's own pan and zoom, then
        /// decodes its full bytes into image, and finally syncs the list selection. A negative
        /// index, which listImages reports when it has no selection, is ignored.
        /// </summary>
        private void ShowImage(int index)
        {
            if (index < 0)
                return;

            txtInfo.Visibility = Visibility.Collapsed;
            gridProgressBar.Visibility = Visibility.Collapsed;

            // Mouse handlers write pan and zoom back to Images[IndexImage], so this must be set
            // before the user can interact.
            data.IndexImage = index;

            var translate = (TranslateTransform)((TransformGroup)image.RenderTransform).Children.First(tr => tr is TranslateTransform);
            translate.X = data.Images[index].Position.X;
            translate.Y = data.Images[index].Position.Y;

            var scale = (ScaleTransform)((TransformGroup)image.RenderTransform).Children.First(tr => tr is ScaleTransform);
            scale.ScaleX = data.Images[index].Zoom.X;
            scale.ScaleY = data.Images[index].Zoom.Y;

            biImg = new BitmapImage();
            biImg.BeginInit();
            // OnLoad reads the whole stream during EndInit. Freezing then makes the bitmap
            // immutable.
            biImg.CacheOption = BitmapCacheOption.OnLoad;
            biImg.StreamSource = new MemoryStream(data.Images[index].Byte);
            biImg.EndInit();
            biImg.Freeze();

            image.Source = biImg;

            // Keeps the thumbnail list pointing at the picture being shown.
            listImages.SelectedIndex = index;
            listImages.ScrollIntoView(listImages.SelectedItem);
        }

        /// <summary>
        /// Returns the Base64 SHA-1 digest of the bytes. Two pictures count as duplicates when
        /// these strings are equal.
        /// </summary>
        private static string hash(byte[] b)
        {
            using (SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider())
            {
                return Convert.ToBase64String(sha1.ComputeHash(b));
            }
        }

        /// <summary>
        /// Builds a thumbnail 40 pixels high for listImages and returns null for null input. Only
        /// the height is set, so the width follows the picture's aspect ratio.
        /// </summary>
        private BitmapImage ByteToImage(byte[] array)
        {
            if (array == null)
                return null;

            using (MemoryStream ms = new MemoryStream(array))
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.DecodePixelHeight = 40;
                // OnLoad decodes during EndInit, so the bitmap does not need the stream after this
                // block ends.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = ms;
                image.EndInit();
                image.Freeze();

                ms.Close();
                ms.Dispose();

                return image;
            }
        }

        /// <summary>
        /// Handles dropped content. A .dat file replaces the whole data set. Picture files are
        /// added, skipping duplicates. A text drop that is an http or https link to an image is
        /// downloaded asynchronously.
        /// </summary>
        private void Window_Drop(object sender, DragEventArgs e) //drag && drop файлов с диска и ссылки с интернта
        {
            //check
            bool IsImageUrl(string URL)
            {
                // Sends a synchronous HEAD request and accepts the link only if the server's
                // Content-Type starts with image/. Any WebException is treated as not an image.
                var req = (HttpWebRequest)WebRequest.Create(URL);
                req.Method = "HEAD";
                try
                {
                    using (var resp = req.GetResponse())
                    {
                        return resp.ContentType.ToLower(System.Globalization.CultureInfo.InvariantCulture)
                                .StartsWith("image/");
                    }
                }
                catch (WebException)
                {
                    return false;
                }
            }

            // Makes ResetImage run at most once per drop, even when many files are dropped
            // together.
            bool resetImageOK = false;

            void AddImg(string urlImg)
            {
                var fileBytes = File.ReadAllBytes(urlImg);
                // Skips a file whose bytes hash the same as a picture already in the list.
                if (data.Images.Where(i => hash(i.Byte) == hash(fileBytes)).FirstOrDefault() != null)
                    return;

                // A new picture starts unpanned at 100% zoom.
                var imgRef = new ImageRef() { Byte = fileBytes, Position = new Point(0, 0), Zoom = new Point(1, 1), ImageThumb = ByteToImage(fileBytes) };

                data.Images.Add(imgRef);
            }

            // Clears the shown picture and returns the transforms to scale 1 and offset 0, so the
            // next ShowImage starts from a clean view.
            void ResetImage()
            {
                image.Source = null;

                var scale = (ScaleTransform)((TransformGroup)image.RenderTransform).Children.First(tr => tr is ScaleTransform);
                scale.ScaleX = 1; scale.ScaleY = 1;

                var translate = (TranslateTransform)((TransformGroup)image.RenderTransform).Children.First(tr => tr is TranslateTransform);
                translate.X = 0; translate.Y = 0;

                resetImageOK = true;
            }

            brAbout.Visibility = Visibility.Collapsed;

            string[] file = e.Data.GetData(DataFormats.FileDrop) as string[];
            string url = (string)e.Data.GetData(DataFormats.Text);

            if (file != null)
            {
                foreach (string f in file)
                {
                    string fExtension = Path.GetExtension(f);
                    // A .dat file ends the handling of the drop: the files after it are ignored,
                    // and OpenData selects and shows its own picture.
                    if (fExtension == ".dat")
                    {
                        if(!resetImageOK)
                            ResetImage();

                        OpenData(f);

                        return;
                    }
                    else if (fExtension == ".jpeg" || fExtension == ".jpg" || fExtension == ".png" || fExtension == ".bmp" || fExtension == ".gif" || fExtension == ".tga")
                    {
                        if (!resetImageOK)
                            ResetImage();

                        AddImg(f);
                    }
                }

                // Shows the last picture in the list. If no picture was added and the list is
                // empty, Count - 1 is -1, so ShowImage does nothing.
                ShowImage(data.Images.Count() - 1);
            }

            else if (url != null)
            {
                // Gives up unless the text is an absolute http or https URI and the server reports
                // an image content type.
                if (!IsValidURI(url) || !IsImageUrl(url))
                    return;

                ResetImage();
                // The progress bar is driven by WebClient_DownloadProgressChanged and hidden again
                // in StopLoadImage.
                prBar.Value = 0;
                gridProgressBar.Visibility = Visibility.Visible;
                txtInfo.Visibility = Visibility.Collapsed;
                webClient = new WebClient();
                webClient.DownloadDataAsync(new Uri(url));
                webClient.DownloadDataCompleted += WebClient_DownloadDataCompleted;
                webClient.DownloadProgressChanged += WebClient_DownloadProgressChanged;
            }
        }

        private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            prBar.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Runs when a download ends. On error or cancellation it restores the current picture if
        /// there is one. A duplicate result re-shows the current picture, which is safe because a
        /// duplicate implies the list is not empty. Otherwise the result is appended and shown.
        /// </summary>
        private void WebClient_DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            if (e.Error != null || e.Cancelled)
            {
                // The client that raised the event is passed along, because the webClient field
                // may already hold a newer client.
                StopLoadImage((WebClient)sender);
                if (data.Images.Count > 0)
                    ShowImage(data.IndexImage);
                return;
            }

            if (e.Result != null)
            {
                //дубликат
                if (data.Images.Where(i => hash(i.Byte) == hash(e.Result)).FirstOrDefault() != null)
                {
                    StopLoadImage((WebClient)sender);
                    ShowImage(data.IndexImage);
                    return;
                }

                var imgRef = new ImageRef() { Byte = e.Result, Position = new Point(0, 0), Zoom = new Point(1, 1), ImageThumb = ByteToImage(e.Result) };

                data.Images.Add(imgRef);

                // Shows the newly appended picture, which is at index Count - 1.
                ShowImage(data.Images.Count() - 1);

                StopLoadImage((WebClient)sender);
            }
        }

        void StopLoadImage(WebClient webClient)
        {
            //выгружаем клиент, завершивший загрузку, а не последний созданный
            webClient.DownloadDataCompleted -= WebClient_DownloadDataCompleted;
            webClient.DownloadProgressChanged -= WebClient_DownloadProgressChanged;
            webClient.Dispose();
            gridProgressBar.Visibility = Visibility.Collapsed;
            GC.Collect();
        }

        private static bool IsValidURI(string uri)
        {
            if (!Uri.IsWellFormedUriString(uri, UriKind.Absolute))
                return false;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri tmp))
                return false;

            return tmp.Scheme == Uri.UriSchemeHttp || tmp.Scheme == Uri.UriSchemeHttps;
        }

        private void bClose_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        private void Border_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove(); // Позволяет перетаскивать окно мышью
            }
        }

        private void brMin_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Applies data.Top to the window's Topmost and shows pTop only while it is on.
        /// </summary>
        void TopWin()
        {
            Topmost = data.Top;
            pTop.Visibility = data.Top ? Visibility.Visible : Visibility.Hidden;
        }

        private void Window_MouseEnter(object sender, MouseEventArgs e)
        {
            if (data.Lock)
                return;

            if (!_animate)
            {
                _animate = true;
                return;
            }

            // Starts from the current opacity, so a fade-out that is interrupted turns into a
            // fade-in without a jump.
            animation = new DoubleAnimation
            {
                From = sp.Opacity,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new SineEase() { EasingMode = EasingMode.EaseIn }
            };

            animation.Completed += Animation_Completed;

            sp.BeginAnimation(OpacityProperty, animation);
        }

        private void Animation_Completed(object sender, EventArgs e)
        {
            animation.Completed -= Animation_Completed;
        }

        private void Window_MouseLeave(object sender, MouseEventArgs e)
        {
            // Fading out is skipped when locked, because Lock already collapses sp.
            if (!_animate || data.Lock)
                return;

            animation = new DoubleAnimation
            {
                From = sp.Opacity,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new SineEase() { EasingMode = EasingMode.EaseOut }
            };

            animation.Completed += Animation_Completed1;

            sp.BeginAnimation(OpacityProperty, animation);
        }

        private void Animation_Completed1(object sender, EventArgs e)
        {
            animation.Completed -= Animation_Completed1;
            GC.Collect();
        }

        private void miExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void miAbout_Click(object sender, RoutedEventArgs e)
        {
            brAbout.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Copies the current window bounds into data before serializing, so OpenData can restore
        /// them together with the pictures. ImageThumb is not serialized.
        /// </summary>
        void Save()
        {
            data.WinTop = mainWin.Top;
            data.WinLeft = mainWin.Left;
            data.WinWidth = mainWin.ActualWidth;
            data.WinHeight = mainWin.ActualHeight;

            var saveFileDialog = new SaveFileDialog();

            saveFileDialog.Title = "Сохранение данных Reference View";
            saveFileDialog.Filter = "Reference View (*.dat)|*.dat|Все файлы (*.*)|*.*";

            saveFileDialog.RestoreDirectory = true;

            if (saveFileDialog.ShowDialog() == true)
            {
                using (Stream stream = File.Create(saveFileDialog.FileName))
                {
                    var serializer = new BinaryFormatter();
                    serializer.Serialize(stream, data);
                }
            }
        }

        /// <summary>
        /// Lets the user pick a data file and hands it to OpenData, which reports any reading
        /// failure itself.
        /// </summary>
        void Open()
        {
            var openFileDialog = new OpenFileDialog();

            openFileDialog.Title = "Открытие файла данных Reference View";
            openFileDialog.Filter = "Reference View (*.dat)|*.dat|Все файлы (*.*)|*.*";

            openFileDialog.RestoreDirectory = true;

            if (openFileDialog.ShowDialog() == true)
            {
                OpenData(openFileDialog.FileName);
            }
        }

        /// <summary>
        /// Replaces data with a deserialized Data and reapplies everything that depends on it: the
        /// lock state, topmost, window bounds, thumbnails, the count label and the list binding.
        /// DataBinder restricts which types the stream may name.
        /// </summary>
        void OpenData(string path)
        {
            using (Stream stream = File.Open(path, FileMode.Open, FileAccess.Read))
            {
                var deserializer = new BinaryFormatter { Binder = new DataBinder() };
                try
                { 
                // Any failure while reading, including a rejected type from DataBinder, is reported
                // and keeps the current pictures and window state; the current picture is shown
                // again because a drop has already reset the view.
                data = (Data)deserializer.Deserialize(stream);
                }
                catch
                {
                    MessageBox.Show(this, "Не удалось открыть файл данных", "Reference View", MessageBoxButton.OK, MessageBoxImage.Error);
                    if (data.Images.Count > 0)
                        ShowImage(data.IndexImage);
                    return;
                }
            }

            // Lock and TopWin read the newly loaded flags, so they must run after data is
            // replaced.
            Lock();
            TopWin();
            this.Top = data.WinTop;
            this.Left = data.WinLeft;
            this.Width = data.WinWidth;
            this.Height = data.WinHeight;

            // ImageThumb is not serialized, so every thumbnail is rebuilt from the stored bytes.
            foreach (var i in data.Images)
            {
                i.ImageThumb = ByteToImage(i.Byte);
            }

            txtImages.Text = data.Images.Count().ToString();

            // The new collection is a different object from the one the constructor subscribed to,
            // so the count handler is attached again.
            data.Images.CollectionChanged += Images_CollectionChanged;
            listImages.DataContext = data.Images;

            //текущую картинку спозиционируем и загрузим:
            listImages.SelectedIndex = data.IndexImage;
            // Selecting the item raises SelectionChanged, which calls ShowImage with the stored
            // pan and zoom.
            listImages.ScrollIntoView(listImages.SelectedItem);
        }

        private void Images_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            txtImages.Text = data.Images.Count().ToString();
        }

        /// <summary>
        /// Applies data.Lock to the UI. When locked, it hides sp and listImages, blocks drops and
        /// resizing, and swaps the menu header and pLock geometry. Unlocking reverses this, and it
        /// reopens the list only if brImages.Tag recorded it as open.
        /// </summary>
        void Lock()
        {
            if (data.Lock)
            {
                sp.Visibility = Visibility.Collapsed;
                listImages.Visibility = Visibility.Collapsed;
                miLock.Header = "Открепить";
                this.AllowDrop = false;
                this.ResizeMode = ResizeMode.NoResize;
                pLock.Data = Geometry.Parse("M144 144v48H304V144c0-44.2-35.8-80-80-80s-80 35.8-80 80zM80 192V144C80 64.5 144.5 0 224 0s144 64.5 144 144v48h16c35.3 0 64 28.7 64 64V448c0 35.3-28.7 64-64 64H64c-35.3 0-64-28.7-64-64V256c0-35.3 28.7-64 64-64H80z");
            }
            else
            {
                sp.Visibility = Visibility.Visible;
                // brImages.Tag holds the bool set by brImages_PreviewMouseLeftButtonUp. It is
                // compared as text, so a true value of either string or bool type matches.
                if (brImages.Tag.ToString().ToLower() == "true")
                    listImages.Visibility = Visibility.Visible;
                miLock.Header = "Закрепить";
                this.ResizeMode = ResizeMode.CanResize;
                this.AllowDrop = true;
                pLock.Data = Geometry.Parse("M352 144c0-44.2 35.8-80 80-80s80 35.8 80 80v48c0 17.7 14.3 32 32 32s32-14.3 32-32V144C576 64.5 511.5 0 432 0S288 64.5 288 144v48H64c-35.3 0-64 28.7-64 64V448c0 35.3 28.7 64 64 64H384c35.3 0 64-28.7 64-64V256c0-35.3-28.7-64-64-64H352V144z");
            }
        }

        private void miOpen_Click(object sender, RoutedEventArgs e)
        {
            cmOpen = cm.IsOpen;
            Open();
        }

        private void miSave_Click(object sender, RoutedEventArgs e)
        {
            cmOpen = cm.IsOpen;
            Save();
        }

        private void miTop_Click(object sender, RoutedEventArgs e)
        {
            cmOpen = cm.IsOpen;
            data.Top = !data.Top;
            TopWin();
        }

        private void miLock_Click(object sender, RoutedEventArgs e)
        {
            cmOpen = cm.IsOpen;
            data.Lock = !data.Lock;
            Lock();
        }

        private void cm_Opened(object sender, RoutedEventArgs e)
        {
            cmOpen = cm.IsOpen;
        }

        /// <summary>
        /// Everything persisted by Save. IndexImage indexes into Images, and WinTop through
        /// WinHeight hold the window bounds from the last save.
        /// </summary>
        [Serializable]
        class Data
        {
            public double WinTop { get; set; }
            public double WinLeft { get; set; }
            public double WinWidth { get; set; }
            public double WinHeight { get; set; }
            public int IndexImage { get; set; }
            /// <summary>
            /// Fields with initializers keep their defaults for new data.
            /// </summary>
            public bool Top = true;
            public bool Lock = false;
            public ObservableCollection<ImageRef> Images = new ObservableCollection<ImageRef>();
        }

        /// <summary>
        /// One picture: its original bytes, its pan offset and its zoom factors for X and Y. Only
        /// the thumbnail is excluded from serialization.
        /// </summary>
        [Serializable]
        class ImageRef
        {
            public byte[] Byte { get; set; }

            /// <summary>
            /// The field: target applies the attribute to the auto-property's backing field, which
            /// is what BinaryFormatter serializes.
            /// </summary>
            [field: NonSerializedAttribute()]
            public BitmapImage ImageThumb { get; set; }

            public Point Position = new Point(0, 0);
            public Point Zoom = new Point(1, 1);
        }

        /// <summary>
        /// Limits deserialization to Data, ImageRef, Point and the generic collection types built
        /// over ImageRef. For those names BindToType returns null, so the formatter resolves the
        /// type named in the stream. Any other name throws, and OpenData reports that as a failure.
        /// </summary>
        sealed class DataBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                string item = typeof(ImageRef).FullName;

                // The generic names are matched by prefix because the type argument inside the
                // brackets is followed by its assembly name.
                if (typeName == typeof(Data).FullName
                    || typeName == item
                    || typeName == typeof(Point).FullName
                    || typeName.StartsWith("System.Collections.ObjectModel.ObservableCollection`1[[" + item + ",")
                    || typeName.StartsWith("System.Collections.ObjectModel.ObservableCollection`1+SimpleMonitor[[" + item + ",")
                    || typeName.StartsWith("System.Collections.Generic.List`1[[" + item + ","))
                    return null;

                throw new SerializationException("Недопустимый тип данных: " + typeName);
            }
        }

        /// <summary>
        /// Shows whichever thumbnail the user picks. A selection of -1 is ignored by ShowImage.
        /// </summary>
        private void listImages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowImage(listImages.SelectedIndex);
        }

        /// <summary>
        /// Removes the selected picture and selects the one before it, or the new first picture
        /// when the first one was removed. For example, removing index 3 selects 2, and removing
        /// index 0 of three selects 0. When the last picture is removed, the view and the list are
        /// cleared.
        /// </summary>
        private void miRemoveImage_Click(object sender, RoutedEventArgs e)
        {
            if (listImages.SelectedItem == null)
                return;

            int correctIndex = listImages.SelectedIndex;

            // The removal raises CollectionChanged, which updates txtImages.
            data.Images.Remove(listImages.SelectedItem as ImageRef);

            correctIndex--;
            if (correctIndex < 0 && data.Images.Count > 0)
                correctIndex += 1;
            if (data.Images.Count == 0)
            {
                image.Source = null;
                txtInfo.Visibility = Visibility.Visible;
                listImages.Visibility = Visibility.Collapsed;
                brImages.ClearValue(Border.BackgroundProperty);
            }
            else
            {
                listImages.SelectedIndex = correctIndex;
                listImages.ScrollIntoView(listImages.SelectedItem);
            }
        }

        private void mainWin_MouseDown(object sender, MouseButtonEventArgs e)
        {
            brAbout.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Toggles the thumbnail list. The new state is stored in brImages.Tag so that Lock can
        /// restore it after unlocking, and the button is highlighted while the list is open.
        /// </summary>
        private void brImages_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            listImages.Visibility = listImages.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

            if (listImages.Visibility == Visibility.Visible)
            {
                brImages.Tag = true;
                brImages.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF53C0ED"));
            }
            else
            {
                brImages.Tag = false;
                brImages.ClearValue(Border.BackgroundProperty);
            }
        }
    }
}
