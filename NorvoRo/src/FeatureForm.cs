/*
 * Builds and runs the attribute form for one feature of a layer. The constructor turns each of the
 * layer's sorted field definitions into an iFormControl in a vertical body, choosing the control
 * by field type, by the layer's read-only flag and by whether the feature is new. For a new
 * feature, empty fields are prefilled from values remembered at the last apply or from the field
 * default. Apply gathers FormEdits from every control, hands them to the layer and then runs
 * close, while close on its own cancels every control first. Both exits send an "Exit" message
 * when a caller id was given, clear the map marker added at construction and null the page, layer
 * and form references, so the object cannot be reused afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace NorvoRo
{
    public class FeatureForm
    {
        public static Color roColor = Color.FromRgb(240,240,240);
        /// <summary>
        /// Vertical gap between the rows of the form body.
        /// </summary>
        public static double cellSpacing = 2.0;

        // members
        public MainPage m_mainPage;
        /// <summary>
        /// Apply or add image. initButtons creates it and disposeButtons nulls it, which is why
        /// showApply checks it for null.
        /// </summary>
        MR.Gestures.Image m_applyBtn;
        MR.Gestures.Image m_closeBtn;
        /// <summary>
        /// Records which apply image was set up: "add" for a new feature or "apply" for an existing
        /// one, and "none" until initButtons runs.
        /// </summary>
        string btnType;
        /// <summary>
        /// True from the end of the constructor until apply or close starts; CloseForm and isNewFtr
        /// check it.
        /// </summary>
        bool m_isOpen;
        /// <summary>
        /// One control per entry of the layer's m_sortedFields, at the same index; apply, cancel
        /// and close walk this array in that order.
        /// </summary>
        iFormControl[] m_ctrls;
        StackLayout m_ftrForm;
        public Layer m_layer;
        /// <summary>
        /// Feature id taken from the record. A negative id sends edits through the layer's
        /// new-feature re-edit path instead of ApplyFormEdit.
        /// </summary>
        int m_fid;
        bool m_newFtr;
        /// <summary>
        /// Geometry of the feature. It feeds the centroid, length and area controls and the map
        /// marker, and is passed to the layer on apply.
        /// </summary>
        Ent m_E;
        /// <summary>
        /// Set by apply so that the close which follows skips cancelling the controls and sending
        /// the cancel message.
        /// </summary>
        bool m_applyClicked;
        /// <summary>
        /// When not null, apply and close each send an "Exit" message carrying this id.
        /// </summary>
        public string m_callerId;
        /// <summary>
        /// Width left for the value column after 133 is subtracted from the form width. It is
        /// static, so each new form overwrites it.
        /// </summary>
        public static double valColWidth;

        // stats
        public static int testCounter = 0;
        public static int crashTestCounter = 0;

        /// <summary>
        /// Builds the controls in field order, then adds the optional action picker and the marker,
        /// and finally puts the body into the scroll view. A failure part way is logged, and the
        /// form still opens with the controls built so far.
        /// </summary>
        public FeatureForm( MainPage mainPage, StackLayout form, StackLayout header, ScrollView body, Layer layer,
                            FeatureRec F, Ent E, bool newFtr, string callerId )
        {
            btnType = "none";
            m_isOpen = false;
            this.m_E = E;
            m_newFtr = newFtr;
            m_mainPage = mainPage;
            m_ftrForm = form;
            m_layer = layer;
            // A missing record is logged and replaced by an empty one, so the rest of the
            // constructor can still read field text from it.
            if (F == null)
            {
                MainPage.log( "Error: F=null at FeatureForm" );
                F = new FeatureRec();                
            }
            m_fid = F.getFid();
            m_callerId = callerId;
            testCounter++;

            initButtons( header, layer.m_readOnly, layer.name );
            string val;
            FieldDef fdef = null;
            // The outer form stays hidden here; the close path hides it again.
            form.IsVisible = false;

            int fixedWidthTotal = 133;
            // For example, a form width of 400 leaves a value column of 400 - 133 = 267.
            valColWidth = m_mainPage.GetFtrFormWidth() - fixedWidthTotal;

            // get all edits once, referred to by form controls as needed
            var edits = m_layer.GetFormEdits( m_fid );

            // features form contents
            StackLayout fbody = new StackLayout();
            fbody.Orientation = StackOrientation.Vertical;
            fbody.HorizontalOptions = LayoutOptions.FillAndExpand;
            fbody.Spacing = cellSpacing;

            // step and fi are progress markers written to the exception log to show which stage
            // and which field index failed. picki keeps the index of the first new-feature field
            // that has no remembered value.
            int step = 0;
            int fi = -1;
            int picki = -1;
            try
            {
                step = 1;
                m_ctrls = new iFormControl[layer.m_sortedFields.Count];

                for (int v=0; v<layer.m_sortedFields.Count; v++)
                {
                    fi = v;

                    step = 2;
                    fdef = (FieldDef)layer.m_sortedFields[v];

                    // A physical order of zero makes the field hidden, whatever its type.
                    if (fdef.physicalOrder == 0)
                    {
                        m_ctrls[v] = new HiddenControl(this, fbody, fdef, F.getFieldText(fdef.physicalOrder));
                        continue;
                    }

                    step = 3;
                    val = F.getFieldText(fdef.physicalOrder);
                    step = 4;

                    // The control depends on the field type; any type not listed here falls
                    // through to a hidden control.
                    switch (fdef.type)
                    {
                        case "DATE":
                            step = 5;
                            TextControl tc = new TextControl( this, fbody, fdef, val, m_layer.m_readOnly, edits );
                            // The today link is added only when the layer can be edited.
                            if (layer.m_readOnly == false)
                            {
                                // today button
                                MR.Gestures.Label bt = new MR.Gestures.Label();
                                bt.Text = "today";
                                bt.BackgroundColor = Colors.Transparent;
                                bt.TextColor = Colors.Blue;
                                bt.TextDecorations = TextDecorations.Underline;
                                bt.VerticalOptions = LayoutOptions.FillAndExpand;

                                // Finds the owning control by comparing each TextControl's m_today
                                // with the tapped label, matching on the exact type name, then
                                // writes the current time with seconds.
                                bt.Tapped += (sender, e) => {
									foreach (iFormControl ctrl in m_ctrls)
									{
										if (ctrl.GetType().Name == "TextControl")
										{
											tc = (TextControl)ctrl;
											if (tc.m_today == sender)
											{
												tc.ChangeValue(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
											}
										}
									}
								};

                                tc.AddCell(bt);
                                tc.m_today = bt;
                            }

                            m_ctrls[v] = tc;

                            // For a new feature with no value, the value remembered for this field
                            // name is used. If none was stored, the index is noted in picki and
                            // the field default is used. A default of "today", in any letter case,
                            // becomes the current time formatted yyyy-MM-dd HH:mm. SetLockable
                            // gets the value and whether it came from the remembered store.
                            if (newFtr && string.IsNullOrEmpty(val))
                            {
                                bool storedVal = layer.getPreviousValue( fdef.name, out val );
                                if (storedVal == false && picki<0)
                                {
                                    picki = v;
                                }
                                if (storedVal == false && string.IsNullOrEmpty(fdef.defaultValue) == false)
                                {
                                    val = fdef.defaultValue;
                                    if (string.Compare(val,"today",true)==0)
                                    {
                                        val = DateTime.Now.ToString("yyyy-MM-dd HH:mm" );
                                    }
                                }
                                m_ctrls[v].SetLockable(val, storedVal);
                            }
                            break;

                        case "TEXT":
                        case "NUMBER":
                            step = 5;
                            m_ctrls[v] = new TextControl( this, fbody, fdef, val, m_layer.m_readOnly, edits );
                            // Same prefill as the date case, but without the today substitution.
                            if (newFtr && string.IsNullOrEmpty(val))
                            {
                                bool storedVal = layer.getPreviousValue( fdef.name, out val );
                                if (storedVal == false && picki < 0)
                                {
                                    picki = v;
                                }
                                if (storedVal == false && string.IsNullOrEmpty(fdef.defaultValue) == false)
                                {
                                    val = fdef.defaultValue;
                                }
                                m_ctrls[v].SetLockable(val, storedVal);
                            }
                            break;

                        case "EXPANDEDLINK":
                            step = 6;
                            m_ctrls[v] = new TextControl( this, fbody, fdef, val, m_layer.m_readOnly, edits );
                            break;

                        case "CHECKBOX":
                            // This case sets no step, so a failure here is logged as step 4.
                            m_ctrls[v] = new CheckboxControl( this, fbody, fdef, val, m_layer.m_readOnly, edits );

                            if (newFtr && string.IsNullOrEmpty(val))
                            {
                                bool storedVal = layer.getPreviousValue( fdef.name, out val );
                                if (storedVal == false && picki < 0)
                                {
                                    picki = v;
                                }
                                if (storedVal == false && string.IsNullOrEmpty(fdef.defaultValue) == false)
                                {
                                    val = fdef.defaultValue;
                                }
                                m_ctrls[v].SetLockable(val, storedVal);
                            }
                            break;


                        case "PICK":
                            step = 7;
                            // On a read-only layer a pick list is shown as a plain read-only text
                            // control with no edits, and no prefill is done.
                            if (m_layer.m_readOnly)
                            {
                                m_ctrls[v] = new TextControl( this, fbody, fdef, val, true, null );
                            }
                            else
                            { 
                                m_ctrls[v] = new PickControl( this, fbody, fdef, val, edits );

                                if (newFtr && string.IsNullOrEmpty(val))
                                {
                                    bool storedVal = layer.getPreviousValue( fdef.name, out val );
                                    if (storedVal == false && picki<0)
                                    {
                                        picki = v;
                                    }
                                    if (storedVal==false && string.IsNullOrEmpty( fdef.defaultValue ) == false)
                                    {
                                        val = fdef.defaultValue;
                                    }
                                    m_ctrls[v].SetLockable( val, storedVal );
                                }
                            }
                            break;

                        case "MULTIPICK":
                            step = 18;
                            // Same read-only fallback and prefill as the single pick case.
                            if (m_layer.m_readOnly)
                            {
                                m_ctrls[v] = new TextControl( this, fbody, fdef, val, true, null );
                            }
                            else
                            {
                                m_ctrls[v] = new MultiPickControl( this, fbody, fdef, val, edits );

                                if (newFtr && string.IsNullOrEmpty(val))
                                {
                                    bool storedVal = layer.getPreviousValue( fdef.name, out val );
                                    if (storedVal == false && picki < 0)
                                    {
                                        picki = v;
                                    }
                                    if (storedVal == false && string.IsNullOrEmpty( fdef.defaultValue ) == false)
                                    {
                                        val = fdef.defaultValue;
                                    }
                                    m_ctrls[v].SetLockable( val, storedVal );
                                }
                            }
                            break;

                        case "CREATEBY":
                            step = 8;
                            // A new feature is preset with the device user. An existing feature
                            // shows the stored value read-only, with the layer's form edits passed
                            // in.
                            if (newFtr)
                            {
                                m_ctrls[v] = new TextControl( this, fbody, fdef, val, true, null );
                                m_ctrls[v].PresetValue( mainPage.m_deviceSettings.user );
                            }
                            else
                            {
                                m_ctrls[v] = new TextControl( this, fbody, fdef, val, true, edits );
                            }
                            break;

                        case "CREATEDATE":
                            step = 9;
                            // A new feature is preset with the current time, formatted yyyy-MM-dd
                            // HH:mm.
                            if (newFtr)
                            {
                                m_ctrls[v] = new TextControl( this, fbody, fdef, val, true, null );
                                m_ctrls[v].PresetValue( DateTime.Now.ToString( "yyyy-MM-dd HH:mm" ) );
                            }
                            else
                            {
                                m_ctrls[v] = new TextControl( this, fbody, fdef, val, true, edits );
                            }
                            break;

                        case "CENTROID":
                            step = 10;
                            // Computed from the geometry rather than from the stored text, and
                            // shown read-only as lat and lon with seven decimals separated by a
                            // space.
                            LatLon cen = E.getRepresentativePoint();
                            string s = cen.lat.ToString("0.0000000") + " " + cen.lon.ToString("0.0000000");
                            m_ctrls[v] = new TextControl( this, fbody, fdef, s, true, null );
                            break;

                        case "LENGTH":
                            step = 11;
                            // The length and area controls are given the geometry instead of the
                            // stored text.
                            m_ctrls[v] = new LengthControl( this, fbody, fdef, E );
                            break;

                        case "AREA":
                            step = 12;
                            m_ctrls[v] = new AreaControl( this, fbody, fdef, E );
                            break;

                        case "EDITBY":
                        case "EDITDATE":
                            step = 13;
                            // Edit stamps are read-only but still receive the layer's form edits;
                            // child refs and auto-increment values below receive none.
                            m_ctrls[v] = new TextControl( this, fbody, fdef, val, true, edits );
                            break;

                        case "CHILDREFS":
                        case "AUTOINC":
                            step = 14;
                            m_ctrls[v] = new TextControl( this, fbody, fdef, val, true, null );
                            break;

                        case "LOG":
                            step = 15;
                            // The log, attachment and log-sheet controls are read-only only when
                            // the layer is read-only and viewer notes or docs are not allowed. The
                            // last argument tells them whether the feature id is negative.
                            m_ctrls[v] = new LogControl( this, fbody, fdef, val, (m_layer.m_readOnly && !m_layer.allowViewerNotes), edits, (m_fid<0) );
                            break;

                        case "ATTACH":
                            step = 16;
                            m_ctrls[v] = new AttachControl( this, fbody, fdef, val, (m_layer.m_readOnly && !m_layer.allowViewerDocs), edits, (m_fid<0) );
                            break;

                        case "LOGSHEET":
                            // This case sets no step and uses the notes permission rather than the
                            // docs one.
                            m_ctrls[v] = new TableControl( this, fbody, fdef, val, (m_layer.m_readOnly && !m_layer.allowViewerNotes), edits, (m_fid<0) );
                            break;

                        case "SCADA":
                        // SCADA fields and any unlisted type are kept as hidden controls that
                        // carry their value.
                        default:
                            step = 17;
                            m_ctrls[v] = new HiddenControl( this, fbody, fdef, val );
                            break;
                    }

                    step = 20;
                } // end for each field

                step = 21;
                fdef = null;
                ArrayList pickList = new ArrayList();
                // The Move To GPS action is offered only when all of these hold: the layer is
                // editable, the entity type is 'S', the receiver passes hasFix(10.0, 10), and
                // Geom.getDistance puts the representative point under 62.0 from the GPS position.
                if (!layer.m_readOnly && E.entType=='S' && mainPage.m_gps.hasFix( 10.0, 10 ))
                {
                    LatLon rp = E.getRepresentativePoint();
                    if (Geom.getDistance(rp.lat,rp.lon, mainPage.m_gps.lat,mainPage.m_gps.lon) < 62.0)
                    {
                        pickList.Add( "Move To GPS" );
                    }
                }

                // With no actions, no picker is added.
                if (pickList.Count>0)
                {
                    Picker picker = new Picker();
                    // Item 0 is a placeholder. The handler resets to it so the same action can be
                    // picked again.
                    picker.Items.Add( "Action" );
                    picker.SelectedIndex = 0;
                    picker.BackgroundColor = Colors.White;
                    picker.TextColor = Colors.Black;
                    picker.SelectedIndexChanged += (sender,e) =>
                    {
                        if ((string)picker.SelectedItem == "Move To GPS")
                        {
                            // While the apply image is visible and enabled, the move is refused so
                            // that edits already made in the form are applied first.
                            if (this.m_applyBtn!=null && this.m_applyBtn.IsVisible && this.m_applyBtn.IsEnabled)
                            {
                                m_mainPage.DisplayAlert( "Move To GPS", "You must apply your changes before adjusting this location", "OK" );
                                return;
                            }

                            // Closing first nulls m_layer and m_mainPage. The rest of the handler
                            // therefore uses the captured layer and mainPage parameters, plus
                            // m_fid, which close leaves untouched.
                            CloseForm();
                            TraceBar.addSpecialFields( layer, true, false, false );

                            // set current shape 
                            E.getRepresentativePoint();
                            // The new point uses m_gps.lat and lon, while the latitude and
                            // longitude edits store rawLat and rawLon with eight decimals.
                            E = new PointEnt( mainPage.m_gps.lat, mainPage.m_gps.lon );
                            var gpsFtrFormEdits = new List<FormEdit>();
                            gpsFtrFormEdits.Add( new FormEdit( "GPS Latitude", mainPage.m_gps.rawLat.ToString("0.00000000")));
                            gpsFtrFormEdits.Add( new FormEdit( "GPS Longitude", mainPage.m_gps.rawLon.ToString("0.00000000"))); 
                            gpsFtrFormEdits.Add( new FormEdit( "GPS Elevation", mainPage.m_gps.elev.ToString("0.00") ) );
                                // The uncertainty is divided by Geom.metersPerFoot and stored with
                                // two decimals.
                                double uncertaintyFt = mainPage.m_gps.uncertainty / Geom.metersPerFoot;
                            gpsFtrFormEdits.Add( new FormEdit( "GPS Uncertainty", uncertaintyFt.ToString("0.00")));
                            gpsFtrFormEdits.Add( new FormEdit( "GPS Time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
                            gpsFtrFormEdits.Add( new FormEdit( "GPS Data", mainPage.m_gps.metadata ));

                            // Special fields get matching edits: the centroid becomes the new lat
                            // and lon, edit-by becomes the current user, and edit-date becomes the
                            // current time.
                            foreach (FieldDef fd in layer.m_sortedFields)
                            {
                                if (fd.type == FieldTypes.CENTROID.ToString())
                                {
                                    string latLon = mainPage.m_gps.lat.ToString("0.0000000")+ " "+ mainPage.m_gps.lon.ToString("0.0000000");
                                    gpsFtrFormEdits.Add( new FormEdit( fd.name, latLon ) );
                                }
                                if (fd.type == FieldTypes.EDITBY.ToString())
                                {
                                    gpsFtrFormEdits.Add( new FormEdit( fd.name, MainPage.Current.m_deviceSettings.user ) );
                                }
                                if (fd.type == FieldTypes.EDITDATE.ToString())
                                {
                                    gpsFtrFormEdits.Add( new FormEdit( fd.name, DateTime.Now.ToString( "yyyy-MM-dd HH:mm:ss" ) ) );
                                }
                            }

                            // A negative id takes the re-edit path with geometry and edits
                            // together. Otherwise the geometry change is applied before the form
                            // edits.
                            if (m_fid < 0)
                            {
                                layer.ApplyNewFtrReEdit( m_fid, gpsFtrFormEdits, E );
                            }
                            else
                            {
                                layer.ApplyGeomChangeToExistingFeature( m_fid, E );
                                layer.ApplyFormEdit( m_fid, gpsFtrFormEdits );
                            }

                            mainPage.refreshMap();
                            picker.SelectedIndex = 0;
                        }
                    };

                    foreach (string action in pickList)
                    {
                        picker.Items.Add( action );
                    }
                    fbody.Children.Add( picker );
                }

                // The marker added here is removed by ClearMarker in the close path.
                mainPage.AddMarker( E, true );

                step = 22;
                // The body is attached only after every control and the picker are in it.
                body.Content = fbody;
                step = 23;
            }
            catch (Exception ex)
            {
                // The field name comes from the last definition read. fdef is reset to null after
                // the loop, so failures after the loop log "?".
                string fldName = "?";
                if (fdef != null && string.IsNullOrEmpty(fdef.name)==false)
                {
                    fldName = fdef.name;
                }
                MainPage.log( "FeatureForm Const Exception at step=" + step + ", fi=" + fi + ", fld=" + fldName + ", err=" + ex.Message );
                // Slots of the fields not built are dropped, so apply, cancel and close walk only
                // built controls.
                m_ctrls = m_ctrls.Where( c => c != null ).ToArray();
            }
            // Set even after a caught exception, so the form can still be applied or closed.
            m_isOpen = true;
        }

        /// <summary>
        /// True only while the form is open for a new feature, and false once apply or close has
        /// started.
        /// </summary>
        public bool isNewFtr()
        {
            if (m_isOpen && m_newFtr)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs the apply path as if the image were tapped. Unlike CloseForm, it has no open check.
        /// </summary>
        public void ApplyForm()
        {
            this.m_applyBtn_Tapped( null, null );
        }

        /// <summary>
        /// The close path nulls the page, layer and form, so this guard stops a second close from
        /// running it again.
        /// </summary>
        public void CloseForm()
        {
            if (!m_isOpen)
            {
                return;
            }
            this.m_closeBtn_Tapped( null, null );
        }

        ///////////////////////////////////////////////////////////////////////
        // button panel
        ///////////////////////////////////////////////////////////////////////
        private void initButtons( StackLayout header, bool readOnly, string title )
        {
            // Clearing first removes any controls left in this header from an earlier form.
            header.Children.Clear();

            // title label
            Label lab = new Label();
            lab.TextColor = Colors.LightGray;
            lab.FontSize = Device.GetNamedSize(NamedSize.Large, lab);
            lab.HorizontalOptions = LayoutOptions.StartAndExpand;
            lab.Text = title;
            header.Children.Add( lab );
            

            m_closeBtn = new MR.Gestures.Image();
            m_closeBtn.Tapped += m_closeBtn_Tapped;
            m_closeBtn.Source = "btnClose.png";
            m_closeBtn.HorizontalOptions = LayoutOptions.End;
            header.Children.Add( m_closeBtn );

            // A new feature shows the add image at once. An existing feature gets a hidden apply
            // image that showApply reveals.
            if (m_newFtr)
            {
                m_applyBtn = new MR.Gestures.Image();
                m_applyBtn.HorizontalOptions = LayoutOptions.End;
                m_applyBtn.Tapped += m_applyBtn_Tapped;
                m_applyBtn.Source = "btnAdd.png";
                header.Children.Add( m_applyBtn );
                m_applyBtn.IsVisible = true;
                btnType = "add";
            }
            else
            {
                m_applyBtn = new MR.Gestures.Image();
                m_applyBtn.HorizontalOptions = LayoutOptions.End;
                m_applyBtn.Tapped += m_applyBtn_Tapped;
                m_applyBtn.Source = "btnApply.png";
                m_applyBtn.IsVisible = false;
                header.Children.Add( m_applyBtn );
                btnType = "apply";
            }
        }
        /// <summary>
        /// Unhooks the tap handlers and releases the images, so taps on them no longer reach this
        /// form.
        /// </summary>
        private void disposeButtons()
        {
            if (m_applyBtn != null)
            {
                m_applyBtn.Tapped -= m_applyBtn_Tapped;
                m_applyBtn.Source = null;
                m_applyBtn = null;
            }

            if (m_closeBtn != null)
            {
                m_closeBtn.Tapped -= m_closeBtn_Tapped;
                m_closeBtn.Source = null;
                m_closeBtn = null;
            }
        }
        /// <summary>
        /// Expects m_applyBtn to exist, which holds only until the close path has run
        /// disposeButtons.
        /// </summary>
        public void enableApplyButton( bool enable )
        {
            m_applyBtn.IsEnabled = enable;
        }

        /// <summary>
        /// Does nothing after disposeButtons; otherwise shows the apply image and re-enables it.
        /// </summary>
        public void showApply()
        {
            if (m_applyBtn == null)
            {
                return;
            }
            m_applyBtn.IsVisible = true;
            if (!m_applyBtn.IsEnabled)
            {
                m_applyBtn.IsEnabled = true;
            }
        }

        void m_applyBtn_Tapped( object sender, EventArgs e )
        {
            // Clearing m_isOpen first makes any CloseForm call during apply return at once.
            m_isOpen = false;

            FieldDef fldDef;
            string val;
            var edits = new List<FormEdit>();
            foreach (iFormControl ctrl in m_ctrls)
            {
                // Each control appends its edits to the list and returns its own value in val.
                ctrl.GetEdits( edits, (m_fid<0), m_newFtr, out val );
                // For a new feature each value is remembered by field name. The constructor reads
                // it back through getPreviousValue to prefill the next new feature.
                if (m_newFtr)
                {
                    fldDef = ctrl.GetFieldDef();
                    if (fldDef != null)
                    {
                        m_layer.setPreviousValue( fldDef.name, val );
                    }
                }
            }

            // A new feature goes to ApplyNewFtrEdit with the geometry, a negative id goes to the
            // re-edit path, and any other feature goes to ApplyFormEdit.
            if (m_newFtr)
            {
                m_layer.ApplyNewFtrEdit( edits, m_E );
            }
            else if (m_fid < 0)
            {
                m_layer.ApplyNewFtrReEdit( m_fid, edits, m_E );
            }
            else
            {
                m_layer.ApplyFormEdit( m_fid, edits );
            }

            // Marks the apply so the close called below skips Cancel and the cancel message. This
            // message also carries the new-feature flag and the geometry.
            m_applyClicked = true;
            if (m_callerId!=null)
            {
                FtrFormMessage m = new FtrFormMessage( m_newFtr, this.m_layer, this.m_E, m_callerId );
                MessagingCenter.Send<FeatureForm,FtrFormMessage>( this, "Exit", m );
            }
            this.m_closeBtn_Tapped( null, null );
        }

        void m_closeBtn_Tapped( object sender, EventArgs e )
        {
            // Only an exit without apply cancels the controls and sends the shorter message built
            // from the layer and caller id.
            if (!m_applyClicked)
            {
                foreach (iFormControl ctrl in m_ctrls)
                {
                    ctrl.Cancel();
                }

                if (m_callerId != null)
                {
                    FtrFormMessage m = new FtrFormMessage( this.m_layer, m_callerId );
                    MessagingCenter.Send<FeatureForm,FtrFormMessage>( this, "Exit", m );
                }
            }

            m_isOpen = false;
            m_ftrForm.IsVisible = false;
            m_mainPage.ClearMarker( m_E, true );
            // Every control is closed on both exits, after being cancelled if that happened.
            foreach (iFormControl ctrl in m_ctrls)
            {
                ctrl.Close();
            }
            disposeButtons();
            // References are dropped last, after ClearMarker has used m_E. After this the form
            // cannot be reused.
            m_E = null;
            m_mainPage = null;
            m_ftrForm  = null;
            m_layer = null;
        }
    } // class FeatureForm
}
