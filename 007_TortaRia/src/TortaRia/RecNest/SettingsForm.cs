/*
 * Shows the nesting settings dialog: a plate group of numeric boxes and preset controls beside a
 * group of processing options, with OK and Cancel fixed below a scrolling area. The constructor
 * builds the controls, wires the CheckedChanged handlers, then fills them through ApplySettings
 * from SettingsFormMapper.FromSettings. Those handlers and the Update*State methods keep enabled
 * states and exclusive options consistent as the user clicks. OK gathers every control into
 * SettingsFormValues, and sets Settings and closes only when SettingsFormMapper.TryToSettings
 * succeeds. Width changes switch the two groups between side-by-side and stacked layouts.
 */
using App.Strings; using TortaRia.RecNest.Packing; using System; using System.Collections.Generic; using System.Globalization; using System.Windows.Forms; using System.Drawing; namespace TortaRia.RecNest { public sealed class SettingsForm:Form { readonly Panel outerPanel; readonly TableLayoutPanel host; readonly GroupBox plateGroup; readonly GroupBox techGroup; bool? verticalLayout; int? layoutDpi;
 /// <summary>
 /// boxes holds eight text boxes in a fixed order that ApplySettings, OnOk and the enable rules all
 /// index by position: 0 plate length, 1 plate width, 2 part spacing, 3 process edge, 4 X spacing,
 /// 5 Y spacing, 6 column count, 7 multiplier. defaultPanelWidth is the client width at 96 DPI
 /// below which the groups stack. defaultPlatePanelWidth is the plate column width when the groups
 /// sit side by side. PlatePresetsSaver, when assigned, receives the preset text after the preset
 /// dialog is confirmed.
 /// </summary>
 const int defaultPanelWidth=560; const int defaultPlatePanelWidth=220; public NestingSettings Settings { get; private set; } public Action<string> PlatePresetsSaver { get; set; } readonly TextBox[] boxes=new TextBox[8]; readonly CheckBox optimizeToolpathBox=Check(StringTable.GetString120(), StringTable.GetString121()); readonly CheckBox restrictHorizontalSeamsBox=Check(StringTable.GetString122(), StringTable.GetString123()); readonly CheckBox restrictVerticalSeamsBox=Check(StringTable.GetString124(), StringTable.GetString125()); readonly RadioButton cloneRadio=Radio(StringTable.GetString126(), StringTable.GetString127()); readonly RadioButton normalRadio=Radio(StringTable.GetString128(), StringTable.GetString129());
 readonly CheckBox quantityBox=new CheckBox{Name=StringTable.GetString130(),Text=StringTable.GetString131(),AutoSize=true}; readonly CheckBox clipboardBox=new CheckBox{Name=StringTable.GetString132(),Text=StringTable.GetString133(),AutoSize=true}; readonly CheckBox wholeBoardListBox=new CheckBox{Name=StringTable.GetString134(),Text=StringTable.GetString135(),AutoSize=true};
 readonly CheckBox mergeBoardListRowsBox=new CheckBox{Name=StringTable.GetString136(),Text=StringTable.GetString137(),AutoSize=true,Margin=new Padding(18,2,2,0)}; readonly CheckBox mergeSameBoardsBox=new CheckBox{Name=StringTable.GetString138(),Text=StringTable.GetString139(),AutoSize=true}; readonly CheckBox totalPartSummaryBox=new CheckBox{Name=StringTable.GetString140(),Text=StringTable.GetString141(),AutoSize=true}; readonly CheckBox actualAreaBox=new CheckBox{Name=StringTable.GetString142(),Text=StringTable.GetString143(),AutoSize=true,Margin=new Padding(18,2,2,0)}; readonly CheckBox mergeTotalListRowsBox=new CheckBox{Name=StringTable.GetString144(),Text=StringTable.GetString145(),AutoSize=true,Margin=new Padding(18,2,2,0)}; readonly CheckBox showRemnants=new CheckBox{Name=StringTable.GetString146(),Text=StringTable.GetString147(),AutoSize=true}; readonly CheckBox autoGroupBox=Check(StringTable.GetString148(), StringTable.GetString149()); readonly TextBox autoGroupDistanceBox=new TextBox{Name=StringTable.GetString150(),Width=76,Enabled=false,Anchor=AnchorStyles.Left,Margin=new Padding(2)}; readonly TextBox smallMaterialAreaBox=new TextBox{Name=StringTable.GetString151(),Width=55}; readonly TextBox quantitySeparatorBox=new TextBox{Name=StringTable.GetString152(),Width=36}; readonly RadioButton quantityAfterRadio=Radio(StringTable.GetString153(),StringTable.GetString154()); readonly RadioButton quantityBeforeRadio=Radio(StringTable.GetString155(),StringTable.GetString156());
 readonly CheckBox partRotationBox=Check(StringTable.GetString157(), StringTable.GetString158()); readonly CheckBox selectRotatablePartsBox=Check(StringTable.GetString159(), StringTable.GetString160()); readonly CheckBox selectExistingBoardBox=Check(StringTable.GetString161(), StringTable.GetString162()); readonly CheckBox linkedPlacementBox=Check(StringTable.GetString163(), StringTable.GetString164()); readonly CheckBox alignMinBoxBox=Check(StringTable.GetString165(), StringTable.GetString166());
 readonly RadioButton longRadio=Radio(StringTable.GetString167(), StringTable.GetString168()), wideRadio=Radio(StringTable.GetString169(),StringTable.GetString170());
 readonly RadioButton sameLayerRadio=Radio(StringTable.GetString171(),StringTable.GetString172()),oneRowRadio=Radio(StringTable.GetString173(),StringTable.GetString174()),auto=Radio(StringTable.GetString175(),StringTable.GetString176()),multiplePartsRadio=Radio(StringTable.GetString177(),StringTable.GetString178()),rowRadio=Radio(StringTable.GetString179(),StringTable.GetString180());
 readonly RadioButton numberSourceRadio=Radio(StringTable.GetString181(),StringTable.GetString182()),entitySourceRadio=Radio(StringTable.GetString183(),StringTable.GetString184());
 /// <summary>
 /// presetText is the normalized preset list behind the combo box. ApplyPlatePresets replaces it
 /// and OnOk passes it on as PlatePresets, so edits made in the preset dialog reach Settings only
 /// through this field.
 /// </summary>
 readonly CheckBox sharedEdgeBoardOnlyBox=new CheckBox{Name=StringTable.GetString185(),Text=StringTable.GetString186(),AutoSize=true,Margin=new Padding(4,2,2,1)}; readonly ComboBox presets=new ComboBox{Name=StringTable.GetString187(),DropDownStyle=ComboBoxStyle.DropDownList,Width=110,Anchor=AnchorStyles.Left|AnchorStyles.Right,Margin=new Padding(2)}; readonly Button applyPresetButton=new Button{Name=StringTable.GetString188(),Text=StringTable.GetString189(),AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Padding=new Padding(2,0,2,0),Margin=new Padding(2,0,2,2)}; readonly Button managePresetsButton=new Button{Name=StringTable.GetString190(),Text=StringTable.GetString191(),AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Padding=new Padding(2,0,2,0),Margin=new Padding(2,0,2,2)}; readonly ToolTip tips=new ToolTip(); string presetText=StringTable.GetString12();
 /// <summary>
 /// Setting ClientSize here raises OnSizeChanged before outerPanel is assigned, which is why that
 /// override checks for null. ClampToArea may later reduce MinimumSize on a small working area.
 /// </summary>
 public SettingsForm(NestingSettings settings) { Text=StringTable.GetString192();StartPosition=FormStartPosition.CenterParent;AutoScaleMode=AutoScaleMode.Dpi;Font=new Font(StringTable.GetString90(),9F);FormBorderStyle=FormBorderStyle.Sizable;MaximizeBox=true;MinimizeBox=false;ClientSize=new Size(610,400);MinimumSize=new Size(560,420);
TableLayoutPanel mainPanel=new TableLayoutPanel{Name=StringTable.GetString193(), Dock=DockStyle.Fill, Padding=new Padding(7), ColumnCount=1, RowCount=2};
mainPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); mainPanel.RowStyles.Add(new RowStyle(SizeType.Percent,100)); mainPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize)); Controls.Add(mainPanel);
outerPanel=new Panel{Name=StringTable.GetString194(), Dock=DockStyle.Fill, AutoScroll=true, Margin=new Padding(0)};
// host grows with its content inside the scrolling outerPanel, and its right padding reserves one
// vertical scroll bar's width.
host=new TableLayoutPanel{Name=StringTable.GetString195(), Dock=DockStyle.Top, AutoSize=true, AutoSizeMode=AutoSizeMode.GrowAndShrink, ColumnCount=2, RowCount=1, Padding=new Padding(0,0,SystemInformation.VerticalScrollBarWidth,0), Margin=new Padding(0)};
outerPanel.Controls.Add(host);
mainPanel.Controls.Add(outerPanel,0,0);
string[] labels={StringTable.GetString196(),StringTable.GetString197(),StringTable.GetString198(),StringTable.GetString199(),StringTable.GetString200(),StringTable.GetString201(),StringTable.GetString202(),StringTable.GetString203()}; string[] names={StringTable.GetString204(),StringTable.GetString205(),StringTable.GetString206(),StringTable.GetString207(),StringTable.GetString208(),StringTable.GetString209(),StringTable.GetString210(),StringTable.GetString211()};
// Thirteen rows: eight numeric boxes, group distance, preset list, preset buttons, part source,
// and a last percentage row that takes up spare height.
var panel=new TableLayoutPanel{Name=StringTable.GetString212(),Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,ColumnCount=2,RowCount=13,Padding=new Padding(7,5,5,5)}; panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));for(int i=0;i<12;i++)panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));panel.RowStyles.Add(new RowStyle(SizeType.Percent,100));plateGroup=new GroupBox {Name=StringTable.GetString213(), Text=StringTable.GetString214(),Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Margin=new Padding(2,2,4,2)}; plateGroup.Controls.Add(panel); host.Controls.Add(plateGroup,0,0);
 // labels and names must each hold eight entries, like boxes, because the loop indexes all three
 // together.
 for(int i=0;i<labels.Length;i++){ panel.Controls.Add(new Label{Text=labels[i],Anchor=AnchorStyles.Left,AutoSize=true,Margin=new Padding(2)},0,i); boxes[i]=new TextBox{Name=names[i],Width=76,Anchor=AnchorStyles.Left,Margin=new Padding(2)}; panel.Controls.Add(boxes[i],1,i); }
 panel.Controls.Add(new Label{Name=StringTable.GetString215(),Text=StringTable.GetString216(),Anchor=AnchorStyles.Left,AutoSize=true,AutoEllipsis=false,Margin=new Padding(2)},0,8);panel.Controls.Add(autoGroupDistanceBox,1,8);
 // Whenever the combo box changes height, row 9 is fixed to that height plus its vertical margin
 // instead of sizing automatically.
 panel.Controls.Add(new Label{Name=StringTable.GetString217(),Text=StringTable.GetString116(),Anchor=AnchorStyles.Left,AutoSize=true,Margin=new Padding(2)},0,9);panel.Controls.Add(presets,1,9);presets.SizeChanged+=(_,__)=>{ if(panel.RowStyles.Count>9) panel.RowStyles[9]=new RowStyle(SizeType.Absolute,presets.Height+presets.Margin.Vertical); };
 var presetCommands = new FlowLayoutPanel{Name=StringTable.GetString218(),AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=false,Anchor=AnchorStyles.Top|AnchorStyles.Left,Margin=new Padding(0)}; presetCommands.Controls.Add(applyPresetButton); presetCommands.Controls.Add(managePresetsButton); panel.Controls.Add(presetCommands,1,10); tips.SetToolTip(presets,StringTable.GetString219());tips.SetToolTip(applyPresetButton,StringTable.GetString220());tips.SetToolTip(managePresetsButton,StringTable.GetString221());
 applyPresetButton.Click+=ApplyPresetClicked;managePresetsButton.Click+=ManagePresetsClicked;
 // The part source group spans both columns of row 11. Its two radios share one flow panel and so
 // exclude each other.
 var partSourceGroup=Group(StringTable.GetString222(),numberSourceRadio,entitySourceRadio); partSourceGroup.Name=StringTable.GetString223(); panel.Controls.Add(partSourceGroup,0,11);panel.SetColumnSpan(partSourceGroup,2); tips.SetToolTip(numberSourceRadio,StringTable.GetString224());tips.SetToolTip(entitySourceRadio,StringTable.GetString225());
 // tech has two equal columns and twelve rows. The quantity and remnant-area rows are wrapping
 // flow panels, so a label and its box can move onto a new line in a narrow column.
 techGroup=new GroupBox{Name=StringTable.GetString227(),Text=StringTable.GetString228(),Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Margin=new Padding(4,2,2,2)}; TableLayoutPanel tech=new TableLayoutPanel{Name=StringTable.GetString226(),Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,ColumnCount=2,RowCount=12,Padding=new Padding(4,2,4,2)}; tech.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));tech.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));for(int i=0;i<12;i++)tech.RowStyles.Add(new RowStyle(SizeType.AutoSize)); techGroup.Controls.Add(tech);host.Controls.Add(techGroup,1,0);FlowLayoutPanel quantityRow=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,FlowDirection=FlowDirection.LeftToRight,WrapContents=true,Margin=new Padding(1)};quantityRow.Controls.Add(quantityBox);quantityRow.Controls.Add(new Label{Text=StringTable.GetString229(),AutoSize=true,Margin=new Padding(4,5,1,0)});quantityRow.Controls.Add(quantitySeparatorBox); FlowLayoutPanel remnantAreaRow=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,FlowDirection=FlowDirection.LeftToRight,WrapContents=true,Margin=new Padding(1)}; remnantAreaRow.Controls.Add(new Label{Text=StringTable.GetString230(),AutoSize=true,Margin=new Padding(2,5,1,0)});remnantAreaRow.Controls.Add(smallMaterialAreaBox);remnantAreaRow.Controls.Add(new Label{Text=StringTable.GetString231(),AutoSize=true,Margin=new Padding(1,5,0,0)});
 // Rows 0 to 6 pair one checkbox per column; row 7 has only the remnant-area row, in the right
 // column.
 tech.Controls.Add(selectExistingBoardBox,0,0);tech.Controls.Add(wholeBoardListBox,1,0);tech.Controls.Add(clipboardBox,0,1);tech.Controls.Add(mergeBoardListRowsBox,1,1);tech.Controls.Add(partRotationBox,0,2);tech.Controls.Add(mergeSameBoardsBox,1,2);tech.Controls.Add(selectRotatablePartsBox,0,3);tech.Controls.Add(totalPartSummaryBox,1,3);tech.Controls.Add(alignMinBoxBox,0,4);tech.Controls.Add(actualAreaBox,1,4);tech.Controls.Add(linkedPlacementBox,0,5);tech.Controls.Add(mergeTotalListRowsBox,1,5);tech.Controls.Add(autoGroupBox,0,6);tech.Controls.Add(showRemnants,1,6);tech.Controls.Add(remnantAreaRow,1,7);
 tips.SetToolTip(actualAreaBox,StringTable.GetString232());tips.SetToolTip(mergeBoardListRowsBox,StringTable.GetString233());tips.SetToolTip(mergeSameBoardsBox,StringTable.GetString234());tips.SetToolTip(mergeTotalListRowsBox,StringTable.GetString235());
 // The cast relies on Group placing its radios in a FlowLayoutPanel. The flow break after the
 // multiplePartsRadio pushes the shared-edge check onto its own line inside the mode group.
 FlowLayoutPanel constraints=new FlowLayoutPanel{Name=StringTable.GetString236(),Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=true,Margin=new Padding(1)}; constraints.Controls.Add(optimizeToolpathBox);constraints.Controls.Add(restrictHorizontalSeamsBox);constraints.Controls.Add(restrictVerticalSeamsBox); restrictHorizontalSeamsBox.AccessibleDescription=StringTable.GetString237();restrictVerticalSeamsBox.AccessibleDescription=StringTable.GetString238();tech.Controls.Add(constraints,0,8);tech.SetColumnSpan(constraints,2);tech.Controls.Add(Group(StringTable.GetString239(),cloneRadio,normalRadio),0,9);tech.Controls.Add(quantityRow,1,9); tech.Controls.Add(Group(StringTable.GetString240(),longRadio,wideRadio),0,10);tech.Controls.Add(Group(StringTable.GetString241(),quantityAfterRadio,quantityBeforeRadio),1,10);var flowGroup=Group(StringTable.GetString242(),sameLayerRadio,oneRowRadio,auto,multiplePartsRadio,rowRadio);((FlowLayoutPanel)multiplePartsRadio.Parent).SetFlowBreak(multiplePartsRadio,true); multiplePartsRadio.Parent.Controls.Add(sharedEdgeBoardOnlyBox);tips.SetToolTip(sharedEdgeBoardOnlyBox,StringTable.GetString243());tips.SetToolTip(rowRadio,StringTable.GetString244());tech.Controls.Add(flowGroup,0,11);tech.SetColumnSpan(flowGroup,2);
 /* Button row at dialog bottom. */
 var buttons=new TableLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,ColumnCount=3,RowCount=1,Margin=new Padding(0,3,0,0)}; buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50)); buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50)); FlowLayoutPanel actionButtons=new FlowLayoutPanel{Name=StringTable.GetString245(),FlowDirection=FlowDirection.LeftToRight,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=false,Margin=new Padding(0)}; var cancelButton=new Button{Name=StringTable.GetString246(),Text=StringTable.GetString110(),DialogResult=DialogResult.Cancel,AutoSize=true,MinimumSize=new Size(96,30),Margin=new Padding(4,0,0,0)}; var okButton=new Button{Name=StringTable.GetString247(),Text=StringTable.GetString112(),AutoSize=true,MinimumSize=new Size(96,30),Margin=new Padding(0,0,4,0)}; okButton.Click+=OnOk;actionButtons.Controls.Add(okButton);actionButtons.Controls.Add(cancelButton); buttons.Controls.Add(actionButtons,1,0);mainPanel.Controls.Add(buttons,0,1);CancelButton=cancelButton;AcceptButton=okButton;ApplyLayoutForWidth(ClientSize.Width);Shown+=(_,__)=>{FitToScreen(Screen.FromControl(this).WorkingArea);ActiveControl=okButton;okButton.Focus();};selectExistingBoardBox.CheckedChanged+=SelectedBoardChanged;cloneRadio.CheckedChanged+=CloneModeChanged;clipboardBox.CheckedChanged+=ClipboardChanged;partRotationBox.CheckedChanged+=PartRotationChanged;selectRotatablePartsBox.CheckedChanged+=SheetRotationChanged;auto.CheckedChanged+=AutoModeChanged;rowRadio.CheckedChanged+=RowModeChanged;quantityBox.CheckedChanged+=QuantityChanged;wholeBoardListBox.CheckedChanged+=WholeSheetChanged;totalPartSummaryBox.CheckedChanged+=TotalChanged;showRemnants.CheckedChanged+=RemnantChanged;autoGroupBox.CheckedChanged+=AutoGroupChanged;optimizeToolpathBox.CheckedChanged+=ToolpathChanged;numberSourceRadio.CheckedChanged+=FullSheetChanged;
 // ApplySettings runs after every CheckedChanged handler is attached, so its assignments already
 // drive the enable rules. The two Update calls cover states that no assignment changes. For
 // example, with mode SameLayer or OneRow, neither auto nor rowRadio changes, no mode handler
 // runs, and without UpdateModeState the shared-edge checkbox would stay enabled. A null settings
 // argument uses NestingSettings.Defaults.
 ApplySettings(SettingsFormMapper.FromSettings(settings??NestingSettings.Defaults));UpdateModeState();UpdatePartSourceState();}
 /// <summary>
 /// Merging same boards needs no existing-board selection and at least one of clone mode, number
 /// source or clipboard reading. With normal mode, entity source and clipboard off, it is disabled.
 /// Its Checked value is kept either way.
 /// </summary>
 void UpdateGroupSheetState(){mergeSameBoardsBox.Enabled=!selectExistingBoardBox.Checked&&(cloneRadio.Checked||numberSourceRadio.Checked||clipboardBox.Checked);}
 /// <summary>
 /// Number source disables the clone/normal choice, linked placement and auto grouping. The
 /// distance box is set here too, because disabling autoGroupBox does not raise its CheckedChanged.
 /// The UpdateGroupSheetState call covers numberSourceRadio's part in that rule.
 /// </summary>
 void UpdatePartSourceState(){bool enabled=!numberSourceRadio.Checked;cloneRadio.Enabled=normalRadio.Enabled=linkedPlacementBox.Enabled=autoGroupBox.Enabled=enabled;autoGroupDistanceBox.Enabled=enabled&&autoGroupBox.Checked;UpdateGroupSheetState();}
 /// <summary>
 /// Seam limits need toolpath optimization both checked and enabled. Row-group mode disables that
 /// option, so it also locks the seam limits while the option stays checked.
 /// </summary>
 void UpdateSeamState(){restrictHorizontalSeamsBox.Enabled=restrictVerticalSeamsBox.Enabled=optimizeToolpathBox.Checked&&optimizeToolpathBox.Enabled;}
 /// <summary>
 /// Row-group mode disables alignment, toolpath optimization and the process-edge box, and enables
 /// the shared-edge option; auto mode disables only alignment. Among the mode radios only auto and
 /// rowRadio have handlers. Switching to another mode unchecks them and still runs this, and moves
 /// among the other modes change nothing read here. UpdateSeamState must run last because it reads
 /// the enabled state set just above.
 /// </summary>
 void UpdateModeState(){alignMinBoxBox.Enabled=!auto.Checked&&!rowRadio.Checked;optimizeToolpathBox.Enabled=!rowRadio.Checked;sharedEdgeBoardOnlyBox.Enabled=rowRadio.Checked;boxes[3].Enabled=!rowRadio.Checked;UpdateSeamState();}
 /// <summary>
 /// Falls back to the StringTable default list when the text has no valid entry, and stores the
 /// normalized list in presetText. The selection is the entry matching length and width within
 /// 1e-9, otherwise index 0. For '1200*600;600*300' with 600 by 300 it is index 1; with 0 by 0 it
 /// is index 0. The drop-down is widened to the longest item's measured text plus a scroll bar
 /// width and 8 pixels, and is never narrower than the box.
 /// </summary>
 void ApplyPlatePresets(string text,double length,double width){IReadOnlyList<PlatePreset> list=PlatePresetList.Parse(text);if(list.Count==0)list=PlatePresetList.Parse(StringTable.GetString12());presetText=PlatePresetList.Format(list);presets.Items.Clear();int selectedIndex=0;for(int i=0;i<list.Count;i++){presets.Items.Add(list[i]);if(Math.Abs(list[i].Length-length)<1e-9&&Math.Abs(list[i].Width-width)<1e-9)selectedIndex=i;}presets.SelectedIndex=selectedIndex;int widest=0;foreach(object item in presets.Items)widest=Math.Max(widest,TextRenderer.MeasureText(item.ToString(),presets.Font).Width);presets.DropDownWidth=Math.Max(presets.Width,widest+SystemInformation.VerticalScrollBarWidth+8);}
 /// <summary>
 /// Copies the selected preset into boxes 0 and 1 with a StringTable format string and the
 /// invariant culture. With nothing selected, the boxes keep their text.
 /// </summary>
 void ApplySelectedPreset(){if(presets.SelectedItem is PlatePreset preset){boxes[0].Text=preset.Length.ToString(StringTable.GetString78(),CultureInfo.InvariantCulture);boxes[1].Text=preset.Width.ToString(StringTable.GetString78(),CultureInfo.InvariantCulture);}}
 /// <summary>
 /// Cancel in the preset dialog changes nothing. After OK, the current box values guide
 /// reselection. A box that does not parse uses the selected preset's size, or 0 with no selection;
 /// since presets are positive, 0 matches none and the first entry is selected. The saver gets the
 /// normalized presetText. If the saver throws, the new list still shows in this dialog and only a
 /// warning with the exception message appears.
 /// </summary>
 void ManagePresets(){using(var form=new PlatePresetForm(presetText)){if(form.ShowDialog(this)!=DialogResult.OK)return;double currentLength,currentWidth;var selected=presets.SelectedItem as PlatePreset;if(!double.TryParse(boxes[0].Text,NumberStyles.Float,CultureInfo.InvariantCulture,out currentLength))currentLength=selected?.Length??0;if(!double.TryParse(boxes[1].Text,NumberStyles.Float,CultureInfo.InvariantCulture,out currentWidth))currentWidth=selected?.Width??0;ApplyPlatePresets(form.Presets,currentLength,currentWidth);if(PlatePresetsSaver==null)return;try{PlatePresetsSaver(presetText);}catch(Exception ex){MessageBox.Show(this,StringTable.GetString248()+ex.Message,StringTable.GetString116(),MessageBoxButtons.OK,MessageBoxIcon.Warning);}}}
 /// <summary>
 /// Reads the DPI from the form's own graphics and passes it to ApplyLayout. ApplyLayout stacks the
 /// groups in one column when width is below ScaleForDpi(dpi); otherwise it puts them side by side,
 /// with the plate column fixed at defaultPlatePanelWidth scaled to the DPI. It returns early when
 /// the mode is unchanged, and in stacked mode even after a DPI change, since the stacked layout
 /// has no DPI-scaled width.
 /// </summary>
 internal void ApplyLayoutForWidth(int width){using(Graphics graphics=CreateGraphics())ApplyLayout(width,(int)graphics.DpiX);}
 /* Explicit DPI keeps the calculation independent of the current monitor. */
 internal void ApplyLayout(int width,int dpi){bool vertical=width<ScaleForDpi(dpi);if(verticalLayout==vertical&&(vertical||layoutDpi==dpi))return;verticalLayout=vertical;layoutDpi=vertical?null:(int?)dpi;host.SuspendLayout();host.ColumnStyles.Clear();host.RowStyles.Clear();if(vertical){host.RowCount=2;host.ColumnCount=1;host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));host.RowStyles.Add(new RowStyle(SizeType.AutoSize));host.RowStyles.Add(new RowStyle(SizeType.AutoSize));host.SetCellPosition(plateGroup,new TableLayoutPanelCellPosition(0,0));host.SetCellPosition(techGroup,new TableLayoutPanelCellPosition(0,1));}else{host.ColumnCount=2;host.SetCellPosition(plateGroup,new TableLayoutPanelCellPosition(0,0));host.SetCellPosition(techGroup,new TableLayoutPanelCellPosition(1,0));host.RowCount=1;host.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,ScaleForDpi(defaultPlatePanelWidth,dpi)));host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));host.RowStyles.Add(new RowStyle(SizeType.AutoSize));}host.ResumeLayout(true);}
 /// <summary>
 /// The stacking threshold at a given DPI: 560 at 96 DPI and 840 at 144 DPI. FitToScreen first
 /// widens the form until outerPanel reaches this width, then grows the height until host fits. It
 /// shifts the form left and up by half of each growth to stay centered, clamps it to the working
 /// area, and lays it out again for the final width.
 /// </summary>
 internal static int ScaleForDpi(int dpi)=>ScaleForDpi(defaultPanelWidth,dpi);
 /// <summary>
 /// Rounds up so a scaled size is never a fraction short: 220 at 120 DPI is exactly 275, and at 100
 /// DPI 229.17 becomes 230. A DPI of zero or less throws.
 /// </summary>
 static int ScaleForDpi(int value,int dpi){if(dpi<=0)throw new ArgumentOutOfRangeException(StringTable.GetString249());return (int)Math.Ceiling(value*(double)dpi/96);}
 /* Content scrolls while buttons stay visible. */
 internal void FitToScreen(Rectangle workingArea){Size previousSize=Size;int missingClientWidth;using(Graphics graphics=CreateGraphics())missingClientWidth=ScaleForDpi((int)graphics.DpiX)-outerPanel.ClientSize.Width;if(missingClientWidth>0)Width+=missingClientWidth; ApplyLayoutForWidth(outerPanel.ClientSize.Width); host.PerformLayout();int missingClientHeight=host.Height-outerPanel.ClientSize.Height;if(missingClientHeight>0)Height+=missingClientHeight;Left-=(Width-previousSize.Width)/2;Top-=(Height-previousSize.Height)/2;ClampToArea(workingArea);ApplyLayoutForWidth(outerPanel.ClientSize.Width);}
 /* Keep the dialog within small screens by scrolling its content instead. */
 internal void ClampToArea(Rectangle workingArea){MinimumSize=new Size(Math.Min(MinimumSize.Width,workingArea.Width),Math.Min(MinimumSize.Height,workingArea.Height));Size=new Size(Math.Min(Size.Width,workingArea.Width),Math.Min(Size.Height,workingArea.Height));Left=Math.Max(workingArea.Left,Math.Min(Left,workingArea.Right-Width));Top=Math.Max(workingArea.Top,Math.Min(Top,workingArea.Bottom-Height));}
 /// <summary>
 /// Every resize, including those made by FitToScreen and ClampToArea, reruns the layout choice
 /// against outerPanel's client width, which excludes a visible scroll bar. The null check covers
 /// the resize raised in the constructor before outerPanel is assigned.
 /// </summary>
 protected override void OnSizeChanged(EventArgs e){base.OnSizeChanged(e);if(outerPanel!=null)ApplyLayoutForWidth(outerPanel.ClientSize.Width);}
 /// <summary>
 /// Assigning Checked raises the CheckedChanged handlers already attached, so assignment order
 /// matters. partRotationBox is set before selectRotatablePartsBox, so if both values are true, the sheet
 /// option wins and clears part rotation. Handlers fire only on an actual change, so the enabled
 /// state of dependent total-list boxes is set here explicitly. If the plate length or width does
 /// not parse, it stays 0, which normally matches no preset, so the first preset gets selected.
 /// </summary>
 void ApplySettings(SettingsFormValues values){string[] inputs={values.PlateLength,values.PlateWidth,values.PartSpacing,values.ProcessEdge,values.XBoardSpacing,values.YBoardSpacing,values.ColumnCount,values.Multiplier};for(int i=0;i<8;i++)boxes[i].Text=inputs[i];partRotationBox.Checked=values.AllowRotation;selectRotatablePartsBox.Checked=values.SelectRotatableParts;selectExistingBoardBox.Checked=values.SelectExistingBoard;linkedPlacementBox.Checked=values.LinkedPlacement;alignMinBoxBox.Checked=values.NormalizeMinimumBox;optimizeToolpathBox.Checked=values.OptimizeToolpath;restrictHorizontalSeamsBox.Checked=values.RestrictHorizontalSeams;restrictVerticalSeamsBox.Checked=values.RestrictVerticalSeams;longRadio.Checked=values.Ordering==PartOrdering.LongFirst;wideRadio.Checked=!longRadio.Checked;sameLayerRadio.Checked=values.Mode==PackingMode.SameLayer;oneRowRadio.Checked=values.Mode==PackingMode.OneRow;auto.Checked=values.Mode==PackingMode.Auto;multiplePartsRadio.Checked=values.Mode==PackingMode.MultipleParts;rowRadio.Checked=values.Mode==PackingMode.RowGroup;sharedEdgeBoardOnlyBox.Checked=values.SharedEdgeBoardOnly;quantityBox.Checked=values.RecognizeQuantity;quantitySeparatorBox.Text=values.QuantitySeparator;quantityBeforeRadio.Checked=values.QuantityBefore;quantityAfterRadio.Checked=!values.QuantityBefore;clipboardBox.Checked=values.ReadClipboardData;wholeBoardListBox.Checked=values.OutputBoardPartList;totalPartSummaryBox.Checked=values.OutputTotalPartList;actualAreaBox.Checked=values.ActualAreaInTotalList;actualAreaBox.Enabled=values.OutputTotalPartList;mergeTotalListRowsBox.Checked=values.MergeTotalListRows;mergeTotalListRowsBox.Enabled=values.OutputTotalPartList;mergeBoardListRowsBox.Checked=values.MergeBoardListRows;mergeBoardListRowsBox.Enabled=values.OutputBoardPartList;mergeSameBoardsBox.Checked=values.MergeSameBoards;cloneRadio.Checked=values.IsClone;normalRadio.Checked=!values.IsClone;numberSourceRadio.Checked=values.PartSource==PartSourceMode.Number;entitySourceRadio.Checked=!numberSourceRadio.Checked;showRemnants.Checked=values.OutputRemnants;smallMaterialAreaBox.Text=values.MinimumRemnantArea;autoGroupBox.Checked=values.AutoGroup;autoGroupDistanceBox.Text=values.GroupDistance;double.TryParse(values.PlateLength,NumberStyles.Float,CultureInfo.InvariantCulture,out double length);double.TryParse(values.PlateWidth,NumberStyles.Float,CultureInfo.InvariantCulture,out double width);ApplyPlatePresets(values.PlatePresets,length,width);}
 /// <summary>
 /// Mode takes the first checked radio among row group, multiple parts, auto and same layer, and is
 /// OneRow otherwise; ToolpathLossPercent is always 0. Disabled controls still contribute their
 /// Checked and Text values. On failure the mapper's message is shown and the dialog stays open
 /// with Settings unchanged. On success Settings holds the new object before the OK result closes
 /// the form.
 /// </summary>
 void OnOk(object sender,EventArgs e){if(!SettingsFormMapper.TryToSettings(new SettingsFormValues{PlateLength=boxes[0].Text,PlateWidth=boxes[1].Text,PartSpacing=boxes[2].Text,ProcessEdge=boxes[3].Text,XBoardSpacing=boxes[4].Text,YBoardSpacing=boxes[5].Text,AutoGroup=autoGroupBox.Checked,GroupDistance=autoGroupDistanceBox.Text,ColumnCount=boxes[6].Text,Multiplier=boxes[7].Text,AllowRotation=partRotationBox.Checked,SelectRotatableParts=selectRotatablePartsBox.Checked,SelectExistingBoard=selectExistingBoardBox.Checked,Ordering=longRadio.Checked?PartOrdering.LongFirst:PartOrdering.WideFirst,OutputBoardPartList=wholeBoardListBox.Checked,MergeBoardListRows=mergeBoardListRowsBox.Checked,MergeSameBoards=mergeSameBoardsBox.Checked,OutputTotalPartList=totalPartSummaryBox.Checked,ActualAreaInTotalList=actualAreaBox.Checked,MergeTotalListRows=mergeTotalListRowsBox.Checked,OutputRemnants=showRemnants.Checked,MinimumRemnantArea=smallMaterialAreaBox.Text,LinkedPlacement=linkedPlacementBox.Checked,NormalizeMinimumBox=alignMinBoxBox.Checked,OptimizeToolpath=optimizeToolpathBox.Checked,ToolpathLossPercent=0,RestrictHorizontalSeams=restrictHorizontalSeamsBox.Checked,RestrictVerticalSeams=restrictVerticalSeamsBox.Checked,IsClone=cloneRadio.Checked,Mode=rowRadio.Checked?PackingMode.RowGroup:multiplePartsRadio.Checked?PackingMode.MultipleParts:auto.Checked?PackingMode.Auto:sameLayerRadio.Checked?PackingMode.SameLayer:PackingMode.OneRow,PlatePresets=presetText,SharedEdgeBoardOnly=sharedEdgeBoardOnlyBox.Checked,PartSource=numberSourceRadio.Checked?PartSourceMode.Number:PartSourceMode.Identifier,RecognizeQuantity=quantityBox.Checked,QuantitySeparator=quantitySeparatorBox.Text,QuantityBefore=quantityBeforeRadio.Checked,ReadClipboardData=clipboardBox.Checked},out NestingSettings parsed,out string error)){MessageBox.Show(this,error,StringTable.GetString114(),MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}Settings=parsed;DialogResult=DialogResult.OK;Close();}
 static CheckBox Check(string name,string text)=>new CheckBox{Name=name,Text=text,AutoSize=true,Margin=new Padding(2,2,2,0)};
 static RadioButton Radio(string name,string text)=>new RadioButton{Name=name,Text=text,AutoSize=true,Margin=new Padding(4,1,2,1)};
 /// <summary>
 /// Puts the radios in one wrapping flow panel inside a group box, so each call forms one mutually
 /// exclusive choice. The panel gets a StringTable name only when the title equals the one used for
 /// the mode group, and an empty name otherwise.
 /// </summary>
 static GroupBox Group(string title,params RadioButton[] radios){var row=new FlowLayoutPanel{Name=title==StringTable.GetString242()?StringTable.GetString250():string.Empty,Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,FlowDirection=FlowDirection.LeftToRight,WrapContents=true,Padding=new Padding(1,1,0,0)};foreach(var radio in radios)row.Controls.Add(radio);return new GroupBox{Text=title,Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Margin=new Padding(2,1,2,0),Controls={row}};}
 void ApplyPresetClicked(object sender,EventArgs e)=>ApplySelectedPreset();
 void ManagePresetsClicked(object sender,EventArgs e)=>ManagePresets();
 /// <summary>
 /// Choosing an existing board disables manual length and width entry. Through
 /// UpdateGroupSheetState it also disables merging same boards.
 /// </summary>
 void SelectedBoardChanged(object sender,EventArgs e){boxes[0].Enabled=boxes[1].Enabled=!selectExistingBoardBox.Checked;UpdateGroupSheetState();}
 void CloneModeChanged(object sender,EventArgs e)=>UpdateGroupSheetState();
 void ClipboardChanged(object sender,EventArgs e)=>UpdateGroupSheetState();
 /// <summary>
 /// Part rotation and rotatable-part selection exclude each other. Checking one clears the other,
 /// whose own handler then finds it unchecked and does nothing.
 /// </summary>
 void PartRotationChanged(object sender,EventArgs e){if(partRotationBox.Checked)selectRotatablePartsBox.Checked=false;}
 void SheetRotationChanged(object sender,EventArgs e){if(selectRotatablePartsBox.Checked)partRotationBox.Checked=false;}
 void AutoModeChanged(object sender,EventArgs e)=>UpdateModeState();
 void RowModeChanged(object sender,EventArgs e)=>UpdateModeState();
 void QuantityChanged(object sender,EventArgs e){quantitySeparatorBox.Enabled=quantityAfterRadio.Enabled=quantityBeforeRadio.Enabled=quantityBox.Checked;}
 void WholeSheetChanged(object sender,EventArgs e)=>mergeBoardListRowsBox.Enabled=wholeBoardListBox.Checked;
 void TotalChanged(object sender,EventArgs e)=>actualAreaBox.Enabled=mergeTotalListRowsBox.Enabled=totalPartSummaryBox.Checked;
 void RemnantChanged(object sender,EventArgs e){smallMaterialAreaBox.Enabled=showRemnants.Checked;}
 /// <summary>
 /// Also requires autoGroupBox to be enabled. A check applied while number source disables grouping
 /// therefore leaves the distance box off, matching UpdatePartSourceState.
 /// </summary>
 void AutoGroupChanged(object sender,EventArgs e)=>autoGroupDistanceBox.Enabled=autoGroupBox.Checked&&autoGroupBox.Enabled;
 void ToolpathChanged(object sender,EventArgs e)=>UpdateSeamState();
 /// <summary>
 /// The two source radios share one panel and always change together, so this one handler covers
 /// switching in either direction.
 /// </summary>
 void FullSheetChanged(object sender,EventArgs e)=>UpdatePartSourceState();
}}
