namespace NorvoRo
{
    internal class AttachControl : iFormControl
    {
        private FieldDef m_fld;
        private FeatureForm m_form;
        private bool m_readOnly;
        private global::Microsoft.Maui.Controls.StackLayout m_parent;
        private global::Microsoft.Maui.Controls.StackLayout m_row;
        private bool m_expanded;
        private global::System.Collections.ArrayList m_pics;
        private global::Microsoft.Maui.Controls.StackLayout m_box;
        private bool m_modified;
        private global::Microsoft.Maui.Controls.Label m_messageLabel;
        private global::Microsoft.Maui.Controls.Button m_attBtn;
        private global::Microsoft.Maui.Controls.Button m_takePicBtn;
        private global::Microsoft.Maui.Controls.Button m_pickFileBtn;
        private int m_originalPicCount;
        public void Close() {
            m_fld = null;
            m_form = null;
            m_parent = null;
            if (m_attBtn != null)
                m_attBtn.Clicked -= ShowAttachmentsButton_Clicked;
            if (m_takePicBtn != null)
            {
                m_takePicBtn.Clicked -= TakePicClicked;
                m_takePicBtn = null;
            }
            if (m_pickFileBtn != null)
            {
                m_pickFileBtn.Clicked -= SelectPicClicked;
                m_pickFileBtn = null;
            }
        }
        /// <summary>
        /// Builds one form row: a bold name label on the left and a framed vertical box on the
        /// right that holds the attachment list. The box is filled by updateAttchmentsBox, and the
        /// row is appended to the parent layout.
        /// </summary>
        public AttachControl(FeatureForm form, global::Microsoft.Maui.Controls.StackLayout parent, FieldDef fld, string val, bool isReadOnly, global::System.Collections.Generic.List<FormEdit> edits, bool isReEdit) {
            m_fld = fld;
            m_form = form;
            m_readOnly = isReadOnly;
            m_parent = parent;
            m_expanded = false;
            m_modified = false;

            var row = new global::Microsoft.Maui.Controls.StackLayout
            {
                Orientation = global::Microsoft.Maui.Controls.StackOrientation.Horizontal,
                HorizontalOptions = global::Microsoft.Maui.Controls.LayoutOptions.FillAndExpand,
                Spacing = FeatureForm.cellSpacing
            };
            m_row = row;

            var nameLabel = new global::Microsoft.Maui.Controls.Label
            {
                WidthRequest = 125d,
                MinimumWidthRequest = 125d,
                Text = fld.name,
                HorizontalTextAlignment = global::Microsoft.Maui.TextAlignment.Center,
                VerticalOptions = global::Microsoft.Maui.Controls.LayoutOptions.FillAndExpand,
                TextColor = global::Microsoft.Maui.Graphics.Colors.Black,
                FontAttributes = global::Microsoft.Maui.Controls.FontAttributes.Bold,
                BackgroundColor = global::Microsoft.Maui.Graphics.Colors.LightGray
            };
            row.Children.Add(nameLabel);

            var frame = new global::Microsoft.Maui.Controls.Frame
            {
                BorderColor = global::Microsoft.Maui.Graphics.Colors.LightGray,
                WidthRequest = FeatureForm.valColWidth,
                Padding = new global::Microsoft.Maui.Thickness(0d)
            };

            var box = new global::Microsoft.Maui.Controls.StackLayout
            {
                Orientation = global::Microsoft.Maui.Controls.StackOrientation.Vertical,
                HorizontalOptions = global::Microsoft.Maui.Controls.LayoutOptions.FillAndExpand,
                BackgroundColor = global::Microsoft.Maui.Graphics.Colors.White
            };

            // A null or empty value gives an empty list, so a field without attachments starts
            // with m_pics.Count of 0.
            m_pics = parseAttachFieldValue(val);
            // The original count is read before or after the earlier "{+}" edits are added, and
            // that choice decides what GetEdits emits again. Example: the value holds 2 server
            // items and the edits hold 1 local file. On a re-edit the original count is 2 and the
            // local file stays "new", so GetEdits returns it again. Otherwise the original count
            // is 3 and nothing is re-emitted.
            if (isReEdit)
                m_originalPicCount = m_pics.Count;
            addEdits(m_pics, edits, fld.name);
            if (!isReEdit)
                m_originalPicCount = m_pics.Count;

            // m_box must be assigned before updateAttchmentsBox, which clears and refills it.
            m_box = box;
            updateAttchmentsBox();

            row.Children.Add(frame);
            frame.Content = box;
            parent.Children.Add(row);
        }
        public void SetLockable(string val, bool initiallyLocked) {}
        /// <summary>
        /// Emits one "{+}"-prefixed edit for each item at or after m_originalPicCount that has a
        /// local file. It returns true only if at least one edit was added. Server items parsed
        /// from the field value sit below that index, so they never produce edits. lockedValue is
        /// always null here.
        /// </summary>
        public bool GetEdits(global::System.Collections.Generic.List<FormEdit> edits, bool isReEdit, bool isNewFtr, out string lockedValue) {
            lockedValue = null;
            bool added = false;
            for (int i = m_originalPicCount; i < m_pics.Count; i++)
            {
                var item = (AttachedItem)m_pics[i];
                if (!string.IsNullOrEmpty(item.localFile))
                {
                    edits.Add(new FormEdit(m_fld.name, "{+}" + item.localFile));
                    added = true;
                }
            }
            return added;
        }
        /// <summary>
        /// Deletes from disk every item flagged isNewDoc. That flag is set for both camera shots
        /// and picked files, so discarding the form removes files created in this session. Items
        /// rebuilt from earlier edits do not carry the flag and are kept.
        /// </summary>
        public void Cancel() {
            foreach (AttachedItem item in m_pics)
            {
                if (item.isNewDoc)
                    global::System.IO.File.Delete(item.localFile);
            }
        }
        /// <summary>
        /// Does the inverse of GetEdits. For each edit whose field name matches case-insensitively
        /// and whose value starts with "{+}", the 3-character prefix is stripped and the rest is
        /// used as a local file path. A null edit list adds nothing.
        /// </summary>
        private void addEdits(global::System.Collections.ArrayList pics, global::System.Collections.Generic.List<FormEdit> edits, string fldName) {
            if (edits == null)
                return;
            foreach (FormEdit edit in edits)
            {
                if (string.Compare(fldName, edit.fieldName, true) == 0 && edit.value.StartsWith("{+}"))
                {
                    var item = new AttachedItem();
                    item.localFile = edit.value.Substring(3);
                    pics.Add(item);
                }
            }
        }
        /// <summary>
        /// Expects a JSON array of string arrays, for example [["a.ashx?n=x.jpg"],["b","c"]]. That
        /// example gives two items, and the second one also gets overlayUrl "c". Empty inner arrays
        /// are skipped. Only the first two entries are read, and an overlay is taken only when an
        /// inner array has exactly two strings.
        /// </summary>
        private global::System.Collections.ArrayList parseAttachFieldValue(string val) {
            var list = new global::System.Collections.ArrayList();
            if (string.IsNullOrEmpty(val))
                val = "[]";
            var settings = new global::Newtonsoft.Json.JsonSerializerSettings
            {
                MissingMemberHandling = global::Newtonsoft.Json.MissingMemberHandling.Ignore
            };
            var entries = (string[][])global::Newtonsoft.Json.JsonConvert.DeserializeObject(val, typeof(string[][]), settings);
            foreach (string[] entry in entries)
            {
                if (entry.Length < 1)
                    continue;
                var item = new AttachedItem();
                item.url = entry[0];
                if (entry.Length == 2)
                    item.overlayUrl = entry[1];
                list.Add(item);
            }
            return list;
        }
        /// <summary>
        /// Rebuilds the box from scratch in one of three states. With no items, it shows only the
        /// camera buttons, and only when the control is editable. When expanded, it shows a
        /// thumbnail and name for each item and then the camera buttons. When collapsed, it shows a
        /// single button labelled with the count, for example "3 Attachments".
        /// </summary>
        private void updateAttchmentsBox() {
            m_box.Children.Clear();
            if (m_pics.Count == 0)
            {
                if (!m_readOnly)
                    addCameraBtns();
                return;
            }

            if (m_expanded)
            {
                foreach (AttachedItem item in m_pics)
                {
                    var img = new global::MR.Gestures.Image();
                    string thumb = item.getThumbName();
                    // Local items show their own file as the thumbnail when getThumbName says it
                    // is an image. Other local files show a generic document icon.
                    if (item.localFile != null)
                    {
                        if (thumb == null)
                            img.Source = "document.png";
                        else
                            img.Source = global::Microsoft.Maui.Controls.ImageSource.FromFile(thumb);
                        img.HeightRequest = 120d;
                        img.WidthRequest = 125d;
                        img.Aspect = global::Microsoft.Maui.Aspect.Fill;
                        img.HorizontalOptions = global::Microsoft.Maui.Controls.LayoutOptions.Center;
                        // ctrl links the image back to its item so the tap handlers can find which
                        // attachment was touched.
                        item.ctrl = img;
                        img.Tapped += LocalImgTapped;
                    }
                    else
                    {
                        // Server thumbnails are requested only while connected, and the
                        // placeholder icon is shown otherwise. The thumbnail name is resolved
                        // against the device's domain.
                        if (global::Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
                            img.Source = global::Microsoft.Maui.Controls.ImageSource.FromUri(new global::System.Uri(getFullServerDocPath(thumb)));
                        else
                            img.Source = "document.png";
                        img.HeightRequest = 125d;
                        img.WidthRequest = 125d;
                        img.Aspect = global::Microsoft.Maui.Aspect.AspectFill;
                        img.HorizontalOptions = global::Microsoft.Maui.Controls.LayoutOptions.Center;
                        item.ctrl = img;
                        img.Tapped += ServerImgTapped;
                    }
                    m_box.Children.Add(img);

                    var nameLabel = new global::Microsoft.Maui.Controls.Label
                    {
                        HorizontalTextAlignment = global::Microsoft.Maui.TextAlignment.Center,
                        HorizontalOptions = global::Microsoft.Maui.Controls.LayoutOptions.Center,
                        Text = item.getShortName(),
                        Margin = new global::Microsoft.Maui.Thickness(0d, 0d, 0d, 20d)
                    };
                    m_box.Children.Add(nameLabel);
                }
                addCameraBtns();
                return;
            }

            var btn = new global::Microsoft.Maui.Controls.Button
            {
                Text = m_pics.Count.ToString() + " Attachments",
                HorizontalOptions = global::Microsoft.Maui.Controls.LayoutOptions.Center
            };
            // Tapping the count button sets m_expanded, which switches this box to the expanded
            // thumbnail view.
            btn.Clicked += ShowAttachmentsButton_Clicked;
            m_attBtn = btn;
            m_box.Children.Add(btn);
        }
        /// <summary>
        /// Finds the item whose ctrl is the tapped image by reference. It then opens the item's
        /// full url, not its thumbnail, in the external launcher. The task is not awaited.
        /// </summary>
        private void ServerImgTapped(object sender, global::MR.Gestures.TapEventArgs e) {
            var img = (global::MR.Gestures.Image)sender;
            foreach (AttachedItem item in m_pics)
            {
                if (item.ctrl == (object)img)
                {
                    _ = global::Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(new global::System.Uri(getFullServerDocPath(item.url)));
                    return;
                }
            }
        }
        /// <summary>
        /// Uses the same reference lookup as ServerImgTapped, then hands the local path to the
        /// platform's iMiscInfo service to open.
        /// </summary>
        private void LocalImgTapped(object sender, global::MR.Gestures.TapEventArgs e) {
            var img = (global::MR.Gestures.Image)sender;
            foreach (AttachedItem item in m_pics)
            {
                if (item.ctrl == (object)img)
                {
                    openLocalDoc(item.localFile);
                    return;
                }
            }
        }
        private void openLocalDoc(string fullPath) {
            global::Microsoft.Maui.Controls.DependencyService.Get<iMiscInfo>(global::Microsoft.Maui.Controls.DependencyFetchTarget.GlobalInstance).OpenLocalDoc(fullPath);
        }
        private void ShowAttachmentsButton_Clicked(object sender, global::System.EventArgs e) {
            m_expanded = true;
            updateAttchmentsBox();
        }
        public string getFullServerDocPath(string shortName) {
            var uri = new global::System.Uri(new global::System.Uri(m_form.m_mainPage.m_deviceSettings.domain), shortName);
            return uri.AbsoluteUri;
        }
        /// <summary>
        /// Adds an empty red message label above a row holding the Take Pic and Add File buttons.
        /// The button fields are overwritten each time the box is rebuilt, so Close only unhooks
        /// the latest pair.
        /// </summary>
        public void addCameraBtns() {
            m_messageLabel = new global::Microsoft.Maui.Controls.Label
            {
                Text = "",
                TextColor = global::Microsoft.Maui.Graphics.Colors.Red,
                HorizontalOptions = global::Microsoft.Maui.Controls.LayoutOptions.Center
            };
            m_box.Children.Add(m_messageLabel);

            var btnRow = new global::Microsoft.Maui.Controls.StackLayout
            {
                HorizontalOptions = global::Microsoft.Maui.Controls.LayoutOptions.Start,
                Orientation = global::Microsoft.Maui.Controls.StackOrientation.Horizontal
            };

            m_takePicBtn = new global::Microsoft.Maui.Controls.Button();
            m_takePicBtn.Text = "Take Pic";
            m_takePicBtn.Clicked += TakePicClicked;
            btnRow.Children.Add(m_takePicBtn);

            m_pickFileBtn = new global::Microsoft.Maui.Controls.Button();
            m_pickFileBtn.Text = "Add File";
            m_pickFileBtn.Clicked += SelectPicClicked;
            btnRow.Children.Add(m_pickFileBtn);

            m_box.Children.Add(btnRow);
        }
        /// <summary>
        /// Writes only when the label exists and is visible, so messages sent before the buttons
        /// are built are dropped.
        /// </summary>
        private void showMessage(string mes) {
            if (m_messageLabel != null && m_messageLabel.IsVisible)
                m_messageLabel.Text = mes;
        }
        /// <summary>
        /// Lets the user pick a photo from the device. A low-storage warning does not stop the
        /// pick. If picking is unsupported, the method returns after an alert.
        /// </summary>
        private async void SelectPicClicked(object sender, global::System.EventArgs e) {
            DriveSpace space = await global::Microsoft.Maui.Controls.DependencyService.Get<iMiscInfo>(global::Microsoft.Maui.Controls.DependencyFetchTarget.GlobalInstance).GetExternalSpace();
            // The warning shows when fewer than 50,000,000 bytes are free. The megabyte figure
            // uses 1,048,576 bytes per megabyte, so 40,000,000 bytes shows as 38.
            if (space.valid && space.available < 50000000L)
            {
                long megs = space.available / 1048576L;
                await MainPage.Current.DisplayAlert("WARNING", "You only have " + megs.ToString() + "Meg of storage available for pictures", "OK");
            }

            global::Plugin.Media.Abstractions.IMedia camera = global::Plugin.Media.CrossMedia.Current;
            await camera.Initialize();
            if (!camera.IsPickPhotoSupported)
            {
                await MainPage.Current.DisplayAlert("Select Pic", "Ability to select a photo not supported on device", "OK");
                return;
            }

            // Apply is disabled while the picker is open. The continuation re-enables it before
            // checking the result, so it comes back even on cancel or fault.
            m_form.enableApplyButton(false);
            showMessage("wait...");
            // The continuation runs on the current synchronization context, so the UI updates
            // inside it happen on the thread that started the pick.
            await camera.PickPhotoAsync(null, default(global::System.Threading.CancellationToken)).ContinueWith(t =>
            {
                m_form.enableApplyButton(true);
                showMessage("");
                if (t.IsCanceled || t.IsFaulted)
                    return;
                global::Plugin.Media.Abstractions.MediaFile file = t.Result;
                if (file == null)
                    return;

                var item = new AttachedItem();
                item.isNewDoc = true;
                item.ctrl = null;
                // The picked file is moved to a suffixed name before it is queued and recorded.
                // From then on, only the new path is known to the layer and to the item.
                string newPath = addRandomFileSuffix(file.Path);
                global::System.IO.File.Move(file.Path, newPath);
                item.localFile = newPath;
                m_form.m_layer.queNewPic(item.localFile);
                m_pics.Add(item);
                m_expanded = true;
                // The new item is added before the rebuild, and m_expanded is set, so the box
                // redraws showing the new thumbnail.
                updateAttchmentsBox();
                m_form.showApply();
            }, global::System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }
        private void showPath(string title, string path) {
            MainPage.Current.DisplayAlert(title, path, "OK");
        }
        /// <summary>
        /// Inserts "_" and the current millisecond (0 to 999) before the extension. For example,
        /// "/a/photo.jpg" at millisecond 347 becomes "/a/photo_347.jpg".
        /// </summary>
        private string addRandomFileSuffix(string fileName) {
            string ext = global::System.IO.Path.GetExtension(fileName);
            return fileName.Substring(0, fileName.Length - ext.Length) + "_" + global::System.DateTime.Now.Millisecond.ToString() + ext;
        }
        /// <summary>
        /// Takes a photo with the device camera. It first gives the same storage warning as
        /// SelectPicClicked, then checks both camera availability and photo support before opening
        /// the camera.
        /// </summary>
        private async void TakePicClicked(object sender, global::System.EventArgs e) {
            DriveSpace space = await global::Microsoft.Maui.Controls.DependencyService.Get<iMiscInfo>(global::Microsoft.Maui.Controls.DependencyFetchTarget.GlobalInstance).GetExternalSpace();
            if (space.valid && space.available < 50000000L)
            {
                long megs = space.available / 1048576L;
                await MainPage.Current.DisplayAlert("WARNING", "You only have " + megs.ToString() + "Meg of storage available for pictures", "OK");
            }

            global::Plugin.Media.Abstractions.IMedia camera = global::Plugin.Media.CrossMedia.Current;
            await camera.Initialize();
            if (!camera.IsCameraAvailable)
            {
                await MainPage.Current.DisplayAlert("Take Pic", "Camera is not available", "OK");
                return;
            }
            if (!camera.IsTakePhotoSupported)
            {
                await MainPage.Current.DisplayAlert("Take Pic", "Ability to take photo not supported on device", "OK");
                return;
            }

            m_form.enableApplyButton(false);
            showMessage("wait...");
            var options = new global::Plugin.Media.Abstractions.StoreCameraMediaOptions();
            // The file name comes from the local time to the second, for example
            // "20240101_093015.jpg", and the photo is requested at the Small size.
            options.Name = global::System.DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg";
            options.PhotoSize = global::Plugin.Media.Abstractions.PhotoSize.Small;
            global::Plugin.Media.Abstractions.MediaFile file = null;
            // Any exception from the camera is swallowed and leaves file as null, which the next
            // check treats the same as a cancel.
            try { file = await camera.TakePhotoAsync(options, default(global::System.Threading.CancellationToken)); } catch (global::System.Exception) { }
            // When the camera is cancelled or fails, the message and Apply button are restored and
            // nothing is queued.
            if (file == null)
            {
                showMessage("");
                m_form.enableApplyButton(true);
                return;
            }

            // The file is queued with the layer under its camera path. Unlike a picked file, the
            // path is not renamed.
            m_form.m_layer.queNewPic(file.Path);
            showMessage("");
            m_form.enableApplyButton(true);
            m_form.showApply();

            var item = new AttachedItem();
            item.isNewDoc = true;
            item.ctrl = null;
            item.localFile = file.Path;
            m_pics.Add(item);
            m_expanded = true;
            updateAttchmentsBox();
            m_form.showApply();
        }
        public FieldDef GetFieldDef() {
            return m_fld;
        }
        public string GetName() {
            return m_fld.name;
        }
        public string GetValue() {
            return null;
        }
        public bool IsModified() {
            return m_modified;
        }
        public bool IsReadonly() {
            return m_readOnly;
        }
        public void PresetValue(string val) {}
    }
}
namespace NorvoRo
{
    /// <summary>
    /// One attachment entry. Entries come from a server url, from a local file, or both. localFile
    /// takes priority in the naming methods.
    /// </summary>
    public class AttachedItem
    {
        public string localFile;
        public string url;
        public string overlayUrl;
        /// <summary>
        /// ctrl holds the image that displays this item and is compared by reference in the tap
        /// handlers.
        /// </summary>
        public object ctrl;
        /// <summary>
        /// isNewDoc marks files created by the camera or picker in this session, and Cancel deletes
        /// those files.
        /// </summary>
        public bool isNewDoc;
        /// <summary>
        /// For a local file, returns the file name. For a url, returns the text after the first
        /// "&amp;n=", so "doc.ashx?id=5&amp;n=plan.pdf" gives "plan.pdf". If no marker is found
        /// after index 0, the whole url is returned.
        /// </summary>
        public string getShortName() {
            if (localFile != null)
                return global::System.IO.Path.GetFileName(localFile);
            int pos = url.IndexOf("&n=");
            if (pos > 0)
                return url.Substring(pos + 3);
            return url;
        }
        /// <summary>
        /// For a local file, returns the path itself if it is an image and null otherwise. null
        /// tells the caller to use the document icon. For a url, only image links containing
        /// ".ashx" get a derived "&lt;url&gt;.thumb.jpg" thumbnail. Missing urls, maps.google links
        /// and everything else get "img/document.png".
        /// </summary>
        public string getThumbName() {
            if (localFile != null)
                return isImage(localFile) ? localFile : null;
            if (url == null)
                return "img/document.png";
            if (url.IndexOf("maps.google") >= 0)
                return "img/document.png";
            if (isImage(url) && url.IndexOf(".ashx") > 0)
                return url + ".thumb.jpg";
            return "img/document.png";
        }
        /// <summary>
        /// The name counts as an image when, in lower case, the first occurrence of an extension
        /// sits exactly at the end. For example, "IMG.JPG" becomes "img.jpg", where ".jpg" is found
        /// at 3, which equals 7 − 4. ".tif" and ".tiff" are both listed because neither suffix
        /// matches the other.
        /// </summary>
        public static bool isImage(string documentName) {
            string name = documentName.ToLower();
            foreach (string ext in new[] { ".jpg", ".jpe", ".tif", ".png", ".bmp", ".gif", ".jpeg", ".tiff" })
            {
                if (name.IndexOf(ext) == name.Length - ext.Length)
                    return true;
            }
            return false;
        }
    }
}
namespace NorvoRo
{
    /// <summary>
    /// A toolbar for adding point features to a user-chosen layer. It can add a point from a map
    /// tap, from the current GPS position, or hand off to a GPS trace bar.
    /// </summary>
    internal class DrawBar : iPointPickConsumer, iToolBar
    {
        private global::Microsoft.Maui.Controls.Picker m_picker;
        private MainPage m_mainPage;
        private global::Microsoft.Maui.Controls.StackLayout m_form;
        private global::MR.Gestures.Image m_pointBtn;
        private global::MR.Gestures.Image m_gpsPointBtn;
        /// <summary>
        /// Map taps arrive here with useGpsState false.
        /// </summary>
        public bool PointPicked(double lat, double lon) {
            return PointPicked(lat, lon, false);
        }
        /// <summary>
        /// Returns false while the form is hidden, so a pick reaching a hidden bar is reported as
        /// not handled. Otherwise it ends the pick subscription, clears the highlight, and adds the
        /// point to the selected layer if it still exists. It returns true even when no layer is
        /// selected.
        /// </summary>
        public bool PointPicked(double lat, double lon, bool useGpsState) {
            if (!m_form.IsVisible)
                return false;
            m_mainPage.CancelPointPickHandler();
            unhighlightButtons();
            if (m_picker.SelectedIndex >= 0)
            {
                string layerName = (string)m_picker.SelectedItem;
                Layer layer = m_mainPage.m_map.GetLayerByName(layerName);
                if (layer != null)
                    m_mainPage.AddPointFeature(layer.lid, new LatLon(lat, lon), false, true, useGpsState);
            }
            return true;
        }
        /// <summary>
        /// Rebuilds the bar's contents on each call. The picker is placed at x = 5, and the three
        /// buttons at 175, 225 and 275. A width and height of −1 let the AbsoluteLayout size each
        /// child itself.
        /// </summary>
        public void ShowForm(MainPage mainPage, global::Microsoft.Maui.Controls.StackLayout form, global::Microsoft.Maui.Controls.Label title, global::Microsoft.Maui.Controls.AbsoluteLayout bar) {
            m_mainPage = mainPage;
            m_form = form;
            form.IsVisible = true;
            title.Text = "";
            bar.Children.Clear();

            Map map = mainPage.m_map;
            var picker = new global::Microsoft.Maui.Controls.Picker
            {
                WidthRequest = 165d,
                Title = "Select a layer",
                Background = global::Microsoft.Maui.Graphics.Colors.White,
                TextColor = global::Microsoft.Maui.Graphics.Colors.Black
            };
            int selIndex = -1;
            // Only layers that are writable and allow points are offered. The first such layer
            // named like mainPage.lastDrawLayer is preselected, and with no match the picker
            // starts with nothing selected.
            for (int i = 0; i < map.layers.Length; i++)
            {
                if (!map.layers[i].m_readOnly && map.layers[i].allowPoints)
                {
                    picker.Items.Add(map.layers[i].name);
                    if (selIndex == -1 && map.layers[i].name == mainPage.lastDrawLayer)
                        selIndex = picker.Items.Count - 1;
                }
            }
            int x = 5;
            if (selIndex >= 0)
                picker.SelectedIndex = selIndex;
            m_picker = picker;
            global::Microsoft.Maui.Controls.AbsoluteLayout.SetLayoutBounds(picker, new global::Microsoft.Maui.Graphics.Rect(x, 5d, -1d, -1d));
            x += 170;
            bar.Children.Add(m_picker);

            var btn = new global::MR.Gestures.Image();
            btn.Source = "btnDrawPoint.png";
            btn.Tapped += Draw_Tapped;
            m_pointBtn = btn;
            global::Microsoft.Maui.Controls.AbsoluteLayout.SetLayoutBounds(btn, new global::Microsoft.Maui.Graphics.Rect(x, 5d, -1d, -1d));
            x += 50;
            bar.Children.Add(btn);

            btn = new global::MR.Gestures.Image();
            btn.Source = "btnDrawGpsPoint.png";
            btn.Tapped += DrawGps_Tapped;
            m_gpsPointBtn = btn;
            global::Microsoft.Maui.Controls.AbsoluteLayout.SetLayoutBounds(btn, new global::Microsoft.Maui.Graphics.Rect(x, 5d, -1d, -1d));
            x += 50;
            bar.Children.Add(btn);

            btn = new global::MR.Gestures.Image();
            btn.Source = "btnDrawGpsTrace.png";
            btn.Tapped += DrawGpsTrace_Tapped;
            global::Microsoft.Maui.Controls.AbsoluteLayout.SetLayoutBounds(btn, new global::Microsoft.Maui.Graphics.Rect(x, 5d, -1d, -1d));
            x += 50;
            bar.Children.Add(btn);

            mainPage.positionToolbarForm();
        }
        /// <summary>
        /// Saves the current layer choice for the next ShowForm, then drops any pending point pick
        /// and the highlight.
        /// </summary>
        public void Close() {
            if (m_picker.SelectedIndex >= 0)
                m_mainPage.lastDrawLayer = (string)m_picker.SelectedItem;
            m_mainPage.CancelPointPickHandler();
            unhighlightButtons();
        }
        /// <summary>
        /// Passes the selected layer name, or null if none is selected, to a new TraceBar shown in
        /// this bar's place.
        /// </summary>
        private void DrawGpsTrace_Tapped(object sender, global::MR.Gestures.TapEventArgs e) {
            string layerName = null;
            if (m_picker.SelectedIndex >= 0)
                layerName = (string)m_picker.SelectedItem;
            var traceBar = new TraceBar(layerName);
            m_mainPage.ShowToolBar(traceBar);
        }
        /// <summary>
        /// If the GPS reports a fix for the given arguments, the current position is added at once
        /// with useGpsState true. Otherwise the GPS setup form opens instead.
        /// </summary>
        private void DrawGps_Tapped(object sender, global::MR.Gestures.TapEventArgs e) {
            if (m_mainPage.m_gps.hasFix(30d, 50d))
            {
                PointPicked(m_mainPage.m_gps.lat, m_mainPage.m_gps.lon, true);
                return;
            }
            m_mainPage.m_gps.DoSetupForm();
        }
        /// <summary>
        /// Needs a selected layer. It remembers the layer, highlights the point button yellow, and
        /// subscribes this bar so the next map pick calls PointPicked.
        /// </summary>
        private void Draw_Tapped(object sender, global::MR.Gestures.TapEventArgs e) {
            if (m_picker.SelectedIndex < 0)
                return;
            m_mainPage.lastDrawLayer = (string)m_picker.SelectedItem;
            unhighlightButtons();
            m_pointBtn.BackgroundColor = global::Microsoft.Maui.Graphics.Colors.Yellow;
            m_mainPage.SubscribeToPointPick(this);
        }
        /// <summary>
        /// Only the point button is ever highlighted, so it is the only one reset.
        /// </summary>
        private void unhighlightButtons() {
            if (m_pointBtn != null)
                m_pointBtn.BackgroundColor = global::Microsoft.Maui.Graphics.Colors.Transparent;
        }
    }
}
