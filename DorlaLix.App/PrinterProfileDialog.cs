/*
 * Builds a modal window that collects one printer profile, for either filament or resin printing,
 * and hands it back through Result. The technology combo drives Templates, which fills the
 * template combo. Each template selection runs Sync and then Apply, which show the matching panels
 * and copy the chosen template, or the profile being edited, into the input boxes. The entry named
 * "Benutzerdefiniert", and any edit, make the dimension, speed and LCD boxes the source of the
 * saved values; otherwise the template's own values are used. The save handler builds the profile,
 * rejects duplicate names and failed validation, and closes only when every step succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DorlaLix.Core;
namespace DorlaLix.App;

sealed class PrinterProfileDialog:Window
{
 /// <summary>
 /// Stays null unless the save handler finishes without an exception; it is set just before
 /// DialogResult becomes true.
 /// </summary>
 public PrinterProfile?Result{get;private set;}
 /// <summary>
 /// When edit is given, the type and template combos are disabled and the name is read-only, so
 /// only the dimension, screen and network values can change. preferred only picks the initial
 /// technology for a new profile.
 /// </summary>
 public PrinterProfileDialog(Window owner,IEnumerable<PrinterProfile> configured,PrinterProfile?edit=null,PrintTechnology preferred=PrintTechnology.Fdm)
 {
  // Capping MaxHeight at the work area keeps the window on screen; the ScrollViewer below takes
  // any overflow.
  Owner=owner;Title=edit==null?"Neuer Drucker":"Druckerprofil bearbeiten";Width=520;Height=650;MinWidth=380;MinHeight=360;MaxHeight=SystemParameters.WorkArea.Height;
  WindowStartupLocation=WindowStartupLocation.CenterOwner;
  var outer=new DockPanel{Margin=new(16)};Content=outer;
  var actions=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right,Margin=new(0,8,0,0)};
  // The button row must be docked and added before the ScrollViewer, because the DockPanel's last
  // child fills the remaining space.
  DockPanel.SetDock(actions,Dock.Bottom);outer.Children.Add(actions);
  var save=new Button{Content=edit==null?"Drucker anlegen":"Speichern",IsDefault=true,Padding=new(12,5,12,5),Margin=new(0,0,8,0)};
  actions.Children.Add(save);
  actions.Children.Add(new Button{Content="Abbrechen",IsCancel=true,Padding=new(12,5,12,5)});
  var panel=new StackPanel();
  outer.Children.Add(new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
  StackPanel resinPanel=new();
  StackPanel customPanel=new();
  StackPanel fdmPanel=new();
  StackPanel lcdPanel=new();
  TextBlock pixelPitch=new(){TextWrapping=TextWrapping.Wrap,Margin=new(0,8,0,3)};
  Border notice=new(){Margin=new(0,12,0,5),Padding=new(10),CornerRadius=new(5),Background=SystemColors.InfoBrush,BorderBrush=SystemColors.ActiveBorderBrush,BorderThickness=new(1),Child=new TextBlock{Text="Hochgeschwindigkeitsdruck: Volumenstrom und Geschwindigkeit zuerst unter „Kalibrierung“ mit passendem High-Speed-Filament, Düse und Drucktemperatur erproben. Vorlagen liefern nur Grunddaten; die native Maschinenausgabe ist derzeit für Kobra 3 Max freigegeben.",Foreground=SystemColors.InfoTextBrush,TextWrapping=TextWrapping.Wrap}};
 void H(string title)=>panel.Children.Add(new TextBlock{Text=title,FontSize=16,FontWeight=FontWeights.SemiBold,Margin=new(0,12,0,5)});
 H("1 · Druckertyp");
 // Index 1 means resin; TechnologyValue reads the technology back from this same index.
 var type=new ComboBox{ItemsSource=new[]{"FDM · Filament","Resin · Harz"},SelectedIndex=edit?.Technology==PrintTechnology.Resin||(edit==null&&preferred==PrintTechnology.Resin)?1:0,IsEnabled=edit==null};panel.Children.Add(type);
 H("2 · Vorlage");
 var template=new ComboBox{DisplayMemberPath="Name",IsEnabled=edit==null};panel.Children.Add(template);
 var summary=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new(0,8,0,5)};panel.Children.Add(summary);
 H("3 · Eigener Drucker");
 var name=F(panel,"Name");TextBox width,depth,height,speed,px,py,minLayer,maxLayer,plateWidth,plateDepth,ip,port;CheckBox mx,my,https;
 name.IsReadOnly=edit!=null;
 panel.Children.Add(customPanel);
 width=F(customPanel,"Bauraum X (mm)");depth=F(customPanel,"Bauraum Y (mm)");height=F(customPanel,"Bauraum Z (mm)");
 customPanel.Children.Add(fdmPanel);
 fdmPanel.Children.Add(new TextBlock{Text="Maximale Geschwindigkeit (mm/s)",Margin=new(0,7,0,3)});speed=new TextBox();fdmPanel.Children.Add(speed);
 customPanel.Children.Add(lcdPanel);
 lcdPanel.Children.Add(new TextBlock{Text="LCD-Pixel X",Margin=new(0,7,0,3)});px=new TextBox();lcdPanel.Children.Add(px);
 lcdPanel.Children.Add(new TextBlock{Text="LCD-Pixel Y",Margin=new(0,7,0,3)});py=new TextBox();lcdPanel.Children.Add(py);
 lcdPanel.Children.Add(new TextBlock{Text="Bauraum X/Y bezeichnet die belichtbare Fläche, nicht die gesamte mechanische Druckplatte.",TextWrapping=TextWrapping.Wrap,Margin=new(0,5,0,0)});
 panel.Children.Add(resinPanel);
 resinPanel.Children.Add(pixelPitch);
 resinPanel.Children.Add(new TextBlock{Text="Schichthöhenbereich (µm, optional)",FontWeight=FontWeights.SemiBold,Margin=new(0,8,0,0)});
 (minLayer,maxLayer)=PairBox("Minimum","Maximum");
 resinPanel.Children.Add(new TextBlock{Text="Ohne Herstellergrenzen gilt der allgemeine DorlaLix-Bereich von 10–200 µm. Die tatsächliche Schichthöhe wird unter Druckparameter gewählt.",TextWrapping=TextWrapping.Wrap,Margin=new(0,3,0,3)});
 resinPanel.Children.Add(new TextBlock{Text="Mechanische Druckplatte (mm, optional)",FontWeight=FontWeights.SemiBold,Margin=new(0,8,0,0)});
 (plateWidth,plateDepth)=PairBox("X","Y");
 resinPanel.Children.Add(new TextBlock{Text="Nur zur Information. Für die Belichtungsmasken gelten die Bauraumwerte X/Y.",TextWrapping=TextWrapping.Wrap,Margin=new(0,3,0,3)});
 mx=new CheckBox{Content="Belichtungsmaske X spiegeln",Margin=new(0,8,0,0)};my=new CheckBox{Content="Belichtungsmaske Y spiegeln"};resinPanel.Children.Add(mx);resinPanel.Children.Add(my);
 ip=F(resinPanel,"Lokale IPv4-Adresse (optional)");port=F(resinPanel,"Weboberfläche · Port");https=new CheckBox{Content="HTTPS",Margin=new(0,6,0,0)};resinPanel.Children.Add(https);
 resinPanel.Children.Add(new TextBlock{Text="Netzwerkadresse für eine vorhandene Weboberfläche. Gerätespezifischer Resin-Upload und Druckstart sind noch nicht freigegeben.",TextWrapping=TextWrapping.Wrap,Margin=new(0,4,0,0)});
 panel.Children.Add(notice);
 PrinterProfile?selected=null;
 PrintTechnology TechnologyValue()=>type.SelectedIndex==1?PrintTechnology.Resin:PrintTechnology.Fdm;
 // Sample starting values only. The name "Benutzerdefiniert" is what Sync and the save handler
 // compare against to detect the custom entry.
 PrinterProfile CustomTemplate()=>TechnologyValue()==PrintTechnology.Fdm
  ?new("Benutzerdefiniert",PrintTechnology.Fdm,220,220,250){MaxSpeed=200}
  :new("Benutzerdefiniert",PrintTechnology.Resin,143,89,175);
 // Resets to the placeholder first, so any unparsable, infinite, zero or negative input leaves "–"
 // instead of a stale value. The screen object is built without mirroring only to call
 // PixelPitchMicrons.
 void RefreshPixelPitch(){
  pixelPitch.Text="Rechnerische XY-Pixelgröße: –";
  if(!double.TryParse(width.Text,NumberStyles.Float,CultureInfo.CurrentCulture,out var bedX)||
     !double.TryParse(depth.Text,NumberStyles.Float,CultureInfo.CurrentCulture,out var bedY)||
     !int.TryParse(px.Text,out var pixelsX)||!int.TryParse(py.Text,out var pixelsY)||
     !double.IsFinite(bedX)||!double.IsFinite(bedY)||bedX<=0||bedY<=0||pixelsX<=0||pixelsY<=0)return;
  var (x,y)=new ResinScreenProfile(pixelsX,pixelsY,false,false).PixelPitchMicrons(bedX,bedY);
  pixelPitch.Text=$"Rechnerische XY-Pixelgröße: {F(x)} × {F(y)} µm (aus Bauraum / LCD).";
 }
 // Setting width, depth, px and py fires their TextChanged handlers while the other boxes still
 // hold old values. The explicit RefreshPixelPitch after all four are set produces the final text.
 // The resin section stays visible for templates too, so mirroring, layer limits, plate size and
 // network remain editable there, while customPanel is shown only for the custom case.
 void Apply(PrinterProfile p,bool custom){
  var isResin=p.Technology==PrintTechnology.Resin;
  customPanel.Visibility=custom?Visibility.Visible:Visibility.Collapsed;
  fdmPanel.Visibility=isResin?Visibility.Collapsed:Visibility.Visible;
  lcdPanel.Visibility=isResin?Visibility.Visible:Visibility.Collapsed;
  resinPanel.Visibility=isResin?Visibility.Visible:Visibility.Collapsed;
  notice.Visibility=isResin?Visibility.Collapsed:Visibility.Visible;
  width.Text=F(p.Width);depth.Text=F(p.Depth);height.Text=F(p.Height);speed.Text=p.MaxSpeed.ToString(CultureInfo.CurrentCulture);
  px.Text=p.ResinScreen.PixelsX.ToString(CultureInfo.CurrentCulture);py.Text=p.ResinScreen.PixelsY.ToString(CultureInfo.CurrentCulture);
  mx.IsChecked=p.ResinScreen.MirrorX;my.IsChecked=p.ResinScreen.MirrorY;
  minLayer.Text=p.ResinScreen.MinLayerMicrons?.ToString(CultureInfo.CurrentCulture)??"";maxLayer.Text=p.ResinScreen.MaxLayerMicrons?.ToString(CultureInfo.CurrentCulture)??"";
  plateWidth.Text=p.ResinScreen.PlateWidthMm is {} pw?F(pw):"";plateDepth.Text=p.ResinScreen.PlateDepthMm is {} pd?F(pd):"";
  RefreshPixelPitch();
  ip.Text=p.ResinNetwork.Address;port.Text=p.ResinNetwork.Port.ToString();https.IsChecked=p.ResinNetwork.Https;
  // A new profile gets a collision-free name, and any name the user typed is overwritten each time
  // the template changes.
  name.Text=edit?.Name??UniqueName(custom?(isResin?"Mein Resindrucker":"Mein FDM-Drucker"):p.Name);
  summary.Text=custom?"Bitte die tatsächlichen Gerätedaten eintragen. Die Startwerte sind lediglich Beispiele.":
   $"{F(p.Width)} × {F(p.Depth)} × {F(p.Height)} mm · "+(isResin?$"LCD {p.ResinScreen.PixelsX} × {p.ResinScreen.PixelsY}":$"max. {p.MaxSpeed} mm/s");
  // Layer is multiplied by 1000 for display with the µm label. Exposure times are shown with at
  // most two decimals.
  if(isResin){var preset=ResinProcessPresets.For(p).Settings;summary.Text+=$"\n{UiLanguage.Text("Vorlage")}: {preset.Layer*1000:0.##} µm · {preset.ExposureSeconds:0.##} s / {preset.BottomExposureSeconds:0.##} s";}
 }
 // Changing ItemsSource can raise SelectionChanged with no selection; returning then keeps the
 // previous selected. When editing, the edited profile rather than the template fills the fields,
 // always as custom.
 void Sync(){
  var t=template.SelectedItem as PrinterProfile;if(t==null)return;selected=t;
  Apply(edit??t,edit!=null||t.Name=="Benutzerdefiniert");
 }
 // Case-insensitive. For example, if "Mein FDM-Drucker" and "mein fdm-drucker 2" exist, the loop
 // tries " 2", then " 3", and returns "Mein FDM-Drucker 3".
 string UniqueName(string baseName){
  var result=baseName;var number=2;
  while(configured.Any(x=>string.Equals(x.Name,result,StringComparison.OrdinalIgnoreCase))){result=baseName+" "+number++;}
  return result;
 }
 void Templates(){
  // Appending the custom template guarantees at least one item, so templates[0] and templates[^1]
  // are always valid even when the catalog has none for this technology.
  var templates=DorlaLix.Core.PrinterProfileCatalog.Templates.Where(p=>p.Technology==TechnologyValue()).Append(CustomTemplate()).ToArray();
  template.ItemsSource=templates;
  // An edited profile is matched to a template by Model. Without a match, the custom entry (last)
  // is selected.
  template.SelectedItem=edit==null?templates[0]:templates.FirstOrDefault(p=>p.Model==edit.Model)??templates[^1];
 }
(TextBox left,TextBox right) PairBox(string leftLabel,string rightLabel)
{
 // Two equal columns, each a StackPanel with a label and a box; the inner margins leave a 12-unit
 // gap between them.
 Grid grid=new();grid.ColumnDefinitions.Add(new());grid.ColumnDefinitions.Add(new());
 resinPanel.Children.Add(grid);
 StackPanel l=new(){Margin=new(0,0,6,0)},r=new(){Margin=new(6,0,0,0)};Grid.SetColumn(r,1);
 grid.Children.Add(l);grid.Children.Add(r);
 return (F(l,leftLabel),F(r,rightLabel));
}
 foreach(var box in new[]{width,depth,px,py})box.TextChanged+=(_,_)=>RefreshPixelPitch();
 // Handlers are attached before the first Templates call so that its initial selection runs Sync
 // and fills every field.
 template.SelectionChanged+=(_,_)=>Sync();type.SelectionChanged+=(_,_)=>Templates();Templates();
 // Parse errors (FormatException, OverflowException), duplicate names and Validate failures all
 // reach the catch below. It shows the message and leaves the dialog open.
 save.Click+=(_,_)=>{try{var t=selected??throw new InvalidOperationException("Bitte eine Vorlage auswählen.");
   var label=name.Text.Trim();
   // ReferenceEquals excludes the profile being edited, so it does not collide with its own name.
   if(configured.Any(x=>!ReferenceEquals(x,edit)&&string.Equals(x.Name,label,StringComparison.OrdinalIgnoreCase)))throw new InvalidOperationException("Dieser Druckername ist bereits vorhanden.");
   // Must match the rule in Sync, or the saved values would come from a different source than the
   // fields shown.
   var custom=edit!=null||t.Name=="Benutzerdefiniert";
   // Resin profiles always get MaxSpeed 600. HardwareModel is kept when editing, cleared for
   // custom or "Generisch…" templates, and otherwise copied from the template's Model.
   PrinterProfile p=new(label,t.Technology,custom?Parse(width):t.Width,custom?Parse(depth):t.Depth,custom?Parse(height):t.Height)
   {
    MaxSpeed=t.Technology==PrintTechnology.Fdm?(custom?int.Parse(speed.Text,CultureInfo.CurrentCulture):t.MaxSpeed):600,
    HardwareModel=edit!=null?edit.HardwareModel:custom||t.Name.StartsWith("Generisch",StringComparison.Ordinal)?null:t.Model
   };
   // Pixel counts come from the boxes only in the custom case, but mirroring, layer limits, plate
   // size and network are always read from the form. A blank port becomes 80, and blank optional
   // boxes become null.
   if(p.Technology==PrintTechnology.Resin)p=p with{ResinScreen=new(custom?int.Parse(px.Text):t.ResinScreen.PixelsX,custom?int.Parse(py.Text):t.ResinScreen.PixelsY,mx.IsChecked==true,my.IsChecked==true){MinLayerMicrons=OptionalInt(minLayer),MaxLayerMicrons=OptionalInt(maxLayer),PlateWidthMm=OptionalDouble(plateWidth),PlateDepthMm=OptionalDouble(plateDepth)},ResinNetwork=new(ip.Text.Trim(),string.IsNullOrWhiteSpace(port.Text)?80:int.Parse(port.Text),https.IsChecked==true)};
   // Validate returns an error text or null; a non-null text is raised so the catch displays it.
   var error=p.Validate();if(error!=null)throw new ArgumentException(error);Result=p;DialogResult=true;}
  catch(Exception ex){MessageBox.Show(this,ex.Message,"Druckerprofil",MessageBoxButton.OK,MessageBoxImage.Warning);}};
 }
 /// <summary>
 /// Adds a label and an empty TextBox to parent in that order, and returns the box.
 /// </summary>
 static TextBox F(Panel parent,string label){parent.Children.Add(new TextBlock{Text=label,Margin=new(0,7,0,3)});var box=new TextBox();parent.Children.Add(box);return box;}
 static float Parse(TextBox box)=>float.Parse(box.Text,NumberStyles.Float,CultureInfo.CurrentCulture);
 static int? OptionalInt(TextBox box)=>string.IsNullOrWhiteSpace(box.Text)?null:int.Parse(box.Text,CultureInfo.CurrentCulture);
 static double? OptionalDouble(TextBox box)=>string.IsNullOrWhiteSpace(box.Text)?null:double.Parse(box.Text,NumberStyles.Float,CultureInfo.CurrentCulture);
 /// <summary>
 /// Rounds to at most two decimals in the user's culture; for example, 143.456 becomes "143.46", or
 /// "143,46" under a German culture.
 /// </summary>
 static string F(double v)=>v.ToString("0.##",CultureInfo.CurrentCulture);
}
