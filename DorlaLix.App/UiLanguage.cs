/*
 * Translates the German texts of the running WPF windows into English on demand, and puts the
 * German back when the choice is reversed. A startup call reads the stored choice and starts a
 * dispatcher timer. While English is active, each tick and every toggle walks the logical tree of
 * each open window and rewrites plain string values of selected properties through one phrase
 * lookup. The German original of every rewritten value is kept in a weak per-element table, so
 * later passes can tell their own output from text the application assigned since, and switching
 * back restores exactly what was there. Combo boxes with plain string items get a shared item
 * template whose converter uses the same lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace DorlaLix.App;

/// <summary>
/// All state is static and shared by every window: the timer, the cached template, the mode flag
/// and the per-element originals. The WPF objects it reads must be accessed on their dispatcher
/// thread, so the public calls belong on the UI thread.
/// </summary>
internal static class UiLanguage
{
    /// <summary>
    /// Created by Initialize; it ticks on the dispatcher of the thread that called Initialize.
    /// </summary>
    private static DispatcherTimer? timer;
    /// <summary>
    /// Cached item template from StringTemplate. Apply compares combo templates to this exact
    /// instance to know which ones it installed itself and may remove.
    /// </summary>
    private static DataTemplate? englishItems;
    /// <summary>
    /// True means English is shown. Only Initialize and Toggle change it; Text and the converter
    /// read it on every call, so they follow the mode at the moment of use.
    /// </summary>
    public static bool English { get; private set; }

    /// <summary>
    /// For each element, the property values this class replaced, keyed by the property. The table
    /// holds its keys weakly, so closed windows and discarded controls are not kept alive by it and
    /// their entries disappear with them.
    /// </summary>
    private static readonly ConditionalWeakTable<DependencyObject, Dictionary<DependencyProperty, Entry>> originals = new();
    /// <summary>
    /// Source is the German text as the application set it, and Display is the English text written
    /// in its place. Display is compared with the current value to detect whether the application
    /// has changed the text since.
    /// </summary>
    private sealed record Entry(string Source, string Display);

    /// <summary>
    /// One-way converter used by the combo item template to show each string item through Text.
    /// </summary>
    private sealed class Labels : IValueConverter
    {
        /// <summary>
        /// Non-string items pass through unchanged; in German mode Text returns the string as is,
        /// so the template then shows the original item.
        /// </summary>
        public object Convert(object value, Type type, object parameter, CultureInfo culture) =>
            value is string s ? Text(s) : value;
        /// <summary>
        /// Returns Binding.DoNothing, so nothing is ever written back to the item.
        /// </summary>
        public object ConvertBack(object value, Type type, object parameter, CultureInfo culture) => Binding.DoNothing;
    }

    /// <summary>
    /// One phrase per line: German first, then a vertical bar, then English. Keys must match the
    /// displayed text exactly, including spacing and punctuation, since lookup is ordinal. For
    /// example, the key of the tool label ends with a space, and the line with leading spaces keeps
    /// them as part of its key. Case variants such as the two forms of not reported are separate
    /// entries.
    /// </summary>
    private const string Translations = @"Öffnungen vorschlagen|Suggest drain holes
Vorschläge übernehmen|Apply suggestions
Netz unterteilen|Subdivide mesh
Harzpreis (€/Liter, 0 = aus)|Resin price (€/litre, 0 = off)
Harzkosten|Resin cost
Inselprüfung|Island check
Vorherige Insel|Previous island
Nächste Insel|Next island
Ebene einfärben|Paint plane
Ebenendicke (mm)|Band thickness (mm)
Ebenendicke direkt eingeben|Enter band thickness
Modell auf gewünschter Z-Höhe anklicken. Die Ebene wird ringsum eingefärbt.|Click the model at the desired Z height. The band is painted all around.
Ziehen|Pull
Glätten|Smooth
Aufblähen / Eindrücken|Inflate / indent
Messen|Measure
Achse|Axis
Raster|Snap grid
Umschalt-Klick: Eckpunkte gemeinsam markieren · Glätten: nach oben ziehen · Aufblähen: nach oben / Eindrücken: nach unten · Messen: zwei Eckpunkte anklicken|Shift-click: select multiple vertices · Smooth: drag up · Inflate: up / indent: down · Measure: click two vertices
Zweiten Eckpunkt zum Messen anklicken.|Click the second vertex to measure.
Abstand|Distance
Ebene eingefärbt|Plane painted
Stützen und Raft aktivieren|Enable supports and raft
Übernimmt nur Belichtung, Ruhezeiten und Hub. Schichthöhe und Modellvorbereitung bleiben unverändert.|Applies exposure, rest times and lift only. Layer height and model preparation stay unchanged.
Nur die Modellvorbereitung auf Standardwerte zurücksetzen? Die Belichtung bleibt unverändert.|Reset model preparation only? Exposure settings remain unchanged.
Druckansicht: Modell oder Einstellungen geändert. Bitte erneut öffnen.|Print view: model or settings changed. Please reopen.
Editierbare Richtwerte für Standardharz. Belichtung und Hub für Harz, Schichthöhe und Gerät kalibrieren.|Editable starting values for standard resin. Calibrate exposure and motion for resin, layer height and printer.
Vorlagenwerte für Belichtung und Hub übernehmen|Use template exposure and motion values
Normale Belichtungszeit (s)|Normal exposure time (s)
Photon Zero: Belichtung unter dem Handbuch-Richtbereich bei 50 µm. Harz prüfen oder Vorlagenwerte übernehmen.|Photon Zero: exposure below the manual reference range at 50 µm. Check resin or use template values.
Projekt öffnen|Open project
Modelle hinzufügen|Add models
Projekt speichern|Save project
Objekt exportieren|Export object
STL-Creator|STL Creator
Schichtvorschau|Layer preview
Ausgewählte Objekte als eine STL exportieren|Export selected objects as one STL
Druckeinstellungen|Print settings
Druckeinstellungen · DorlaLix|Print settings · DorlaLix
Kalibrierung|Calibration
Druckerüberwachung|Printer monitor
Lokaler Status und Webcam|Local status and webcam
Druckerüberwachung öffnen|Open printer monitor
Filamentmanager|Filament manager
Rollenbestand, Restgewicht und geschätzter Bahnverbrauch|Spool inventory, remaining weight and estimated use
Hell / Dunkel umschalten|Switch light/dark mode
In hellen Modus umschalten|Switch to light mode
In dunklen Modus umschalten|Switch to dark mode
Spenden · PayPal|Donate · PayPal
Software-Info|Software info
Urheberrecht, Nutzung, Haftung und Kontakt|Copyright, use, liability and contact
DorlaLix freiwillig unterstützen|Support DorlaLix
Drucker|Printer
Eingerichteten Drucker wechseln|Switch configured printer
Lokaler Netzwerkdrucker|Local network printer
Drucker suchen|Discover printers
IP-Adresse|IP address
ACE-Farben auslesen|Read ACE colours
Offline · manuelle Filamentfarben|Offline · manual filament colours
Objekte|Objects
Kein Modell geladen|No model loaded
Resin · Modellvorbereitung|Resin · model preparation
Resin · Druckvorbereitung|Resin · print preparation
Resin-Netzwerk|Resin network
Stütze auswählen|Select support
Stütze hinzufügen|Add support
Stütze versetzen|Move support
Stütze entfernen|Remove support
Stützdicke · Ø (mm)|Support diameter · Ø (mm)
Stützdicke übernehmen|Apply support diameter
Alle Stützen übernehmen|Apply to all supports
Entleerungsöffnung · Ø (mm)|Drain hole · Ø (mm)
Öffnung setzen|Place hole
Öffnung entfernen|Remove hole
Stützen neu berechnen|Recalculate supports
Modell bearbeiten|Edit model
Modellvorbereitung|Model preparation
Stützen|Supports
Stützdicke (mm)|Support diameter (mm)
Stützenabstand (mm)|Support spacing (mm)
Dichtere Stützen|Denser supports
Stützen verbinden|Brace supports
Streben-Ø (mm)|Brace diameter (mm)
Raft-Dicke (mm)|Raft thickness (mm)
Unterkante anschrägen|Bevel lower edge
Hohlraum|Hollowing
Wandstärke (mm)|Wall thickness (mm)
Übernehmen & neu berechnen|Apply & recalculate
Position (mm)|Position (mm)
Übernehmen|Apply
Abmessungen (mm)|Dimensions (mm)
Proportionen beibehalten|Keep proportions
Skalierung (%) · optional|Scale (%) · optional
Drehung ab Import (Grad)|Rotation from import (degrees)
Einfärben|Paint
Pinsel|Brush
Fläche|Surface
Teilobjekt|Part
Zauberstab|Magic wand
Empfindlichkeit|Sensitivity
Form anklicken|Click shape
OK – Auswahl einfärben|OK – paint selection
Auswahl aufheben|Clear selection
Pinseldurchmesser (mm)|Brush diameter (mm)
Malauflösung verbessern|Improve paint resolution
Winkelgrenze (Grad)|Angle limit (degrees)
Automatik folgt auch Rundungen|Automatic selection follows curves
Ausdehnung (mm, 0 = unbegrenzt)|Extent (mm, 0 = unlimited)
Malfarbe|Paint colour
Filamentfarbe ändern|Change filament colour
Ganzes Objekt einfärben|Paint entire object
Schnittebene|Cutting plane
Position entlang der Normalen|Position along normal
Drehung X (°)|Rotation X (°)
Drehung Y (°)|Rotation Y (°)
Schnittebene zurücksetzen|Reset cutting plane
Schneiden ausführen|Apply cut
Abbrechen|Cancel
Auf Druckplatte setzen|Place on build plate
Kopieren|Duplicate
Alle neu anordnen|Arrange all
In Bauteile teilen|Split into parts
Feinjustierung …|Fine adjustment …
Objekt reparieren|Repair object
Farboptimierung …|Optimise colours …
Farboptimierung|Colour optimisation
Farboptimierung · Inselgröße (mm)|Colour optimisation · island size (mm)
Berechnungsbackend|Compute backend
GPU bevorzugen|Prefer GPU
Noch nicht geprüft|Not checked yet
Bewegen|Move
Abmessung|Size
Drehen|Rotate
Optimal ausrichten|Optimise orientation
Schneiden|Cut
Entfernen|Remove
Von unten|Bottom view
Rückgängig|Undo
Wiederholen|Redo
Wiederholt|Redone
Ansicht zentrieren · alle Objekte einpassen|Centre view · fit all objects
Layer|Layer
Aktuelle Schicht|Current layer
Alle Schichten bis zur Auswahl|All layers up to selection
Infill anzeigen|Show infill
Stützen anzeigen|Show supports
Stützen in Vorschau anzeigen|Show supports in preview
Druckeinstellung: Aus erzeugt keine Stützen. Änderungen erfordern erneutes Slicen.|Print setting: Off generates no supports. Changes require slicing again.
Stützstruktur geändert. Bitte neu slicen.|Support setting changed. Please slice again.
Fahrwege (gewählte Schicht)|Travel moves (selected layer)
Cyan: normale Leerfahrt|Cyan: travel
Orange: Rückzug|Orange: retraction
Magenta: Filamentwechsel|Magenta: filament change
Filamentfarben anzeigen (Native ACE-Vorschau)|Show filament colours (native ACE preview)
Brückenansicht (Pink: erkannte Brücke · übrige Bahnen grau)|Bridge view (pink: bridge · other paths grey)
Geschwindigkeit anzeigen (mm/s)|Show speed (mm/s)
Druckstatistik · Zeit und Bahnarten|Print statistics · time and path types
Hinweise zum Bahnplan|Toolpath notes
Druckansicht|Print view
Slicen|Slice
Drucken|Print
G-Code speichern|Save G-code
Slice-Ansicht|Slice view
Modellansicht|Model view
Schichtmasken|Layer masks
Masken speichern|Save masks
PW0 speichern|Save PW0
Schließen|Close
Speichern|Save
Nicht speichern|Don't save
Datei|File
Dateien|Files
DorlaLix · STL-Creator|DorlaLix · STL Creator
STL-Creator   /   Parametrischer Modellbau|STL Creator   /   Parametric modelling
01  Konstruktionsschritte|01  Construction steps
02  Eigenschaften|02  Properties
03  3D-Vorschau|03  3D preview
+ Datei / Foto importieren …|+ Import file / photo …
Neue Arbeitsfläche|New workspace
Kopie|Copy
− Löschen|− Delete
+ Ausschnitt|+ Cutout
Grundkörper|Primitive
Quader|Cuboid
Zylinder|Cylinder
Kugel|Sphere
Dach|Roof
Kegel|Cone
Rund-Dach|Rounded roof
Text|Text
Keil|Wedge
Pyramide|Pyramid
Halbkugel|Hemisphere
Polygon|Polygon
Paraboloid|Paraboloid
Torus|Torus
Rohr|Tube
Herz|Heart
Stern|Star
Transparent · Material abziehen|Transparent · subtract material
◇ Transparent (Ausschnitt)|◇ Transparent (cutout)
◇ Transparent – Material abziehen|◇ Transparent – subtract material
Farbe wählen …|Choose colour …
Geometrie reparieren …|Repair geometry …
Geometrie reparieren|Repair geometry
Schneidkörper anzeigen|Show cutting bodies
Auf Druckplatte übernehmen|Send to build plate
STL exportieren …|Export STL …
Breite X|Width X
Tiefe Y|Depth Y
Höhe Z|Height Z
Position (mm) · Körpermittelpunkt|Position (mm) · body centre
XYZ beziehen sich auf die Mitte des Körpers. Z = 0 ist die Arbeitsfläche.|XYZ refers to the centre of the body. Z = 0 is the workplane.
Drehung um Mittelpunkt (°)|Rotation around centre (°)
Rundungen|Rounding
Rohrwand mm|Tube wall mm
Segmente|Segments
Kantenradius|Edge radius
Aktualisieren|Update
Einpassen|Fit
Arbeitsfläche|Workspace
Gesamte Arbeitsfläche einpassen|Fit entire workspace
Werkzeug: |Tool:
Ansicht drehen|Rotate view
Verzerren|Resize
  Links: Werkzeug / Ansicht · Mitte: Ansicht verschieben · Rad: zoomen|  Left: tool / view · middle: pan · wheel: zoom
Berechne Vorschau …|Calculating preview …
Textkörper|Text body
Text hinzufügen|Add text
Noch keine Bausteine.|No construction blocks yet.
Bearbeitbare Vorschau|Editable preview
Optionen zurücksetzen|Reset options
Druckverfahren|Printing technology
Druckerprofil|Printer profile
+ Neuer Drucker …|+ New printer …
Bearbeiten …|Edit …
Start- und End-G-Code …|Start and end G-code …
Druckparameter|Print parameters
Material und Schichthöhe|Material and layer height
Zuführung|Feed
Direkte Spule|Direct spool
Düse (mm)|Nozzle (mm)
Schichthöhe (mm)|Layer height (mm)
Druckgeschwindigkeit|Print speed
Druckmodus|Print mode
Qualität|Quality
Standard|Standard
Hochgeschwindigkeit|High speed
Fahrwege und Rückzug|Travel and retraction
Leerfahrten optimieren|Optimise travel
Z-Naht (geschlossene Wandbahnen)|Z seam (closed walls)
Rückzug (× 0,1 mm; 0 = aus)|Retraction (× 0.1 mm; 0 = off)
Rückzugstempo (mm/s)|Retraction speed (mm/s)
Rückzug ab Fahrweg (mm)|Retract above travel distance (mm)
Materialgrenze und Brücken|Material limit and bridges
Materiallimit (mm³/s · 0 = automatisch)|Material limit (mm³/s · 0 = automatic)
Optionaler Filamentprofilname (wenn keine Rolle zugeordnet ist)|Optional filament profile name (if no spool is assigned)
Brücken|Bridges
Brücken erstellen|Create bridges
Brückendichte (%)|Bridge density (%)
Brücken-Sollabstand (mm)|Target bridge spacing (mm)
Höhere Dichte erzeugt mehr Brückenlinien. Nur beidseitig verankerbare Linien werden gedruckt.|Higher density generates more bridge lines. Only lines anchored at both ends are printed.
Brückendichte: 20–100 %.|Bridge density: 20–100 %.
Brückentempo und Brückenlüfter gelten auch für geometrisch unvermeidbare Brücken. Stützstruktur Aus hat Vorrang.|Bridge speed and bridge fan also apply to unavoidable bridges. Supports Off takes priority.
Erzeugt zusätzliche Innenbrücken direkt unter Deckflächen bei ausgeschaltetem Hohlraum-Modus und ohne Infill.|Creates extra interior bridges directly below roof surfaces with hollow mode and infill disabled.
Stützstruktur Aus hat Vorrang. Ohne Hohlraum-Modus und Infill werden Brücken automatisch über leere Innenräume geplant. Brückentempo und Brückenlüfter bleiben einstellbar.|Supports Off takes priority. With hollow mode and infill disabled, bridges are automatically planned across empty interiors. Bridge speed and bridge fan remain adjustable.
Brückendruck ohne Infill: 4 Deckschichten empfohlen, keine Pflicht. Die gewählte Deckverstärkung bleibt unverändert.|Bridging without infill: 4 top layers recommended, not required. The selected top reinforcement remains unchanged.
Brückengeschwindigkeit (mm/s)|Bridge speed (mm/s)
Stützstrukturen|Support structures
Stützstruktur|Supports
Stützform|Support type
Aus|Off
Ein|On
Automatisch|Automatic
Nur Druckbett|Build plate only
Baum|Tree
Normal|Normal
Überhangwinkel zur Horizontalen (°) · Native|Overhang angle from horizontal (°) · native
Baumstützen-Stärke (% · Native)|Tree support strength (% · native)
Stützfilament (ACE)|Support filament (ACE)
Automatisch (Native: häufigste Modellfarbe)|Automatic (native: most common model colour)
Reinigungsturm und Farbwechsel|Purge tower and colour changes
Reinigungsturm|Purge tower
Reinigungsturm-Größe|Purge tower size
Wände, Füllung und Außenhaut|Walls, infill and skin
Hohlraum-Modus|Hollow mode
Infill aktiv|Enable infill
Fülldichte (%)|Infill density (%)
Füllmuster|Infill pattern
Wandlinien|Wall lines
Bodenverstärkung (Schichten)|Bottom solid layers
Deckverstärkung (Schichten)|Top solid layers
Lücken auffüllen (Außenhaut)|Fill gaps (skin)
Vasenmodus (Z-Spirale)|Vase mode (Z spiral)
Temperatur und Kühlung|Temperature and cooling
Düsentemperatur (°C · Soll)|Nozzle temperature (°C · target)
Bauteillüfter erste Schicht (%)|Part fan first layer (%)
Bauteillüfter Normal (%)|Part fan normal (%)
Normalwert erreicht ab Schicht|Normal fan reached at layer
Bauteillüfter Brücken (Minimum %)|Bridge fan (minimum %)
Bodenhaftung|Build plate adhesion
Haftungshilfe|Adhesion aid
Brim-Breite (mm)|Brim width (mm)
Brim-Höhe (Schichten)|Brim height (layers)
Brim-Abstand zum Modell (mm)|Brim gap to model (mm)
Skirt-Linien|Skirt lines
Skirt-Abstand (mm)|Skirt distance (mm)
Druckbett (°C)|Bed temperature (°C)
Extrusionsfluss (%)|Extrusion flow (%)
Geschwindigkeit erste Schicht (mm/s)|First layer speed (mm/s)
Resin · Belichtung und Hubbewegung|Resin · exposure and lift
Gespeicherte Druckerwerte laden|Load saved printer settings
Druckeinstellungen gespeichert|Print settings saved
Resin-Einstellungen gespeichert|Resin settings saved
Lokaler Drucker|Local printer
ETA · Tage:Std.Min|ETA · days:hrs.min
Firmwaregeschwindigkeit|Firmware speed
Leise|Quiet
Sport|Sport
Nicht gemeldet|Not reported
nicht gemeldet|not reported
Temperatur · Sollwerte (°C)|Temperature · targets (°C)
Düse (150–260)|Nozzle (150–260)
Druckbett (20–90)|Bed (20–90)
Warte auf Gerätebestätigung …|Waiting for printer confirmation …
Temperatur vom Drucker bestätigt.|Temperature confirmed by printer.
Live-Sollwert; spätere Temperaturbefehle im G-Code (z. B. Farbwechsel) können ihn überschreiben.|Live target; later G-code temperature commands (e.g. colour changes) may override it.
Druck abbrechen|Cancel print
Webcam starten|Start webcam
Webcam stoppen|Stop webcam
Webcam ausgeschaltet.|Webcam off.
FFmpeg auswählen …|Select FFmpeg …
LAN-Anmeldung …|LAN login …
LAN verbunden|LAN connected
Nicht verbunden|Disconnected
Keine aktuellen Gerätedaten.|No current device data.
Bereit|Ready
Druckt|Printing
Beschäftigt|Busy
Pausiert|Paused
Druck beendet|Print completed
Fehler|Error
Gestoppt|Stopped
Heizt auf|Heating
Nivelliert|Levelling
Unbekannt|Unknown
Fortschritt|Progress
Schicht|Layer
Restzeit|Remaining time
Druckzeit|Print time
Düse|Nozzle
Bett|Bed
Restzeit noch nicht gemeldet|Remaining time not yet reported
Filamentrollen und Restbestand|Filament spools and remaining stock
Filamentmanager · DorlaLix|Filament manager · DorlaLix
Aktuelle Slice-Vorschau (Projektfächer)|Current slice preview (project slots)
Fach|Slot
Rolle|Spool
Rest|Remaining
Modell|Model
Turm|Tower
Spülen*|Purge*
Wechsel|Changes
Bedarf*|Required*
Prognose*|Estimate*
Neue Rolle einlegen|Mount new spool
Vorhandene Rolle einlegen|Mount existing spool
Rolle bearbeiten / Rest korrigieren|Edit spool / adjust remaining
Rolle entnehmen|Remove spool
Verbrauch buchen|Record consumption
Spülmengen-Matrix …|Flush volume matrix …
Druck bestätigen|Confirm print
Nur Dateien behalten|Keep files only
Übertragen und starten|Upload and start
Druckauftragsordner öffnen|Open print job folder
Automatische Bettnivellierung vor dem Druck|Auto bed levelling before printing
Druck gesperrt|Printing blocked
Maschinenexport gesperrt|Machine export blocked
Export gesperrt|Export blocked
DorlaLix beenden|Exit DorlaLix
Ungespeichertes Projekt|Unsaved project
Testmodell laden|Load test model
Projekt wird geöffnet …|Opening project …
Projekt wird gespeichert …|Saving project …
3MF-Projekt gespeichert|3MF project saved
Resin-Projekt gespeichert|Resin project saved
Druckparameter · Material- und Maschinenlimits beachten.|Print parameters · observe material and machine limits.
Qualität: ruhige Sichtflächen. Standard: ausgewogen. Hochgeschwindigkeit: schneller Druck. Tempo, Beschleunigung, Kurven, Leerfahrt und Arbeits-Volumenstrom werden automatisch abgestimmt.|Quality: smooth visible surfaces. Standard: balanced. High speed: faster printing. Speed, acceleration, corners, travel and working flow rate are adjusted automatically.
Das Druckerprofil und bekannte Material-/Maschinengrenzen haben Vorrang. Die erste Schicht und Brücken behalten ihre eigenen Limits.|The printer profile and known material and machine limits take priority. First layers and bridges keep their own limits.
Rückzug ab Mindestfahrweg. Z-Naht Rückseite = Richtung +Y; mehrfarbige offene Wandsegmente bleiben unverändert.|Retract above the minimum travel distance. Rear Z seam = +Y direction; open multi-colour wall segments remain unchanged.
Einmalig das erprobte maximale Materiallimit einstellen oder automatisch aus der zugeordneten Rolle übernehmen (unbekanntes Material: 13 mm³/s). Qualität nutzt 70 %, Standard 85 %, Hochgeschwindigkeit 100 %. Niedrigere bekannte Materialgrenzen bleiben wirksam.|Set the tested maximum material limit once or derive it from the assigned spool (unknown material: 13 mm³/s). Quality uses 70%, Standard 85%, High speed 100%. Lower known material limits still apply.
Eine zugeordnete Rolle wird automatisch erkannt. Kalibriermessungen bleiben erhalten; keine zusätzliche Übernahme oder Bestätigung nötig.|Assigned spools are recognised automatically. Calibration measurements are retained; no additional confirmation is needed.
Stützstruktur Aus hat Vorrang. Brücken werden auch ohne Stützen erkannt und mit der eingestellten Brückengeschwindigkeit geplant; keine Garantie für brückenfreien Druck.|Supports Off takes priority. Bridges are detected even without supports and planned using the bridge speed; bridge-free printing is not guaranteed.
Stützen bei flacheren Überhängen. Nur Druckbett: keine Verankerung auf dem Modell.|Supports for shallower overhangs. Build plate only: no anchoring on the model.
Einfarbiger ACE-Druck ohne Stützen: Turm wird auch bei Ein automatisch ausgelassen. Die gespeicherte Auswahl bleibt für Mehrfarbdruck erhalten.|Single-colour ACE jobs without supports omit the tower even when On. The stored selection remains for multi-colour jobs.
Hohlraum: kein Infill, 4 Wandlinien empfohlen; automatische Baumstützen innen und außen.|Hollow: no infill, 4 wall lines recommended; automatic tree supports inside and outside.
Hohlraum: automatische Baumstützen innen und außen.|Hollow: automatic tree supports inside and outside.
Hohlraum erzwingt automatische Baumstützen im gesamten Modell. Normale Auswahl bleibt gespeichert.|Hollow mode requires automatic tree supports throughout the model. Normal selection is preserved.
Vasenmodus: Stützen aus.|Vase mode: supports off.
Empfehlung: 4 Wandlinien für mehr Stabilität. Weniger Wandlinien werden unverändert verwendet; bei kleinen Figuren individuell testen.|Recommendation: 4 wall lines for strength. Lower wall counts are used as entered; test small figures individually.
Lüfter- und Temperatur-Sollwerte werden je Schicht geplant. Material- und Gerätegrenzen individuell prüfen; noch keine Hardwarebefehle.|Fan and temperature targets are planned for each layer. Check material and device limits individually.
Bodenhaftung · Brim 1–3 Schichten, Skirt 1 Schicht|Build plate adhesion · brim 1–3 layers, skirt 1 layer
Belichtungszeit (s)|Exposure time (s)
Bodenbelichtung (s)|Bottom exposure (s)
Bodenschichten|Bottom layers
Hubhöhe (mm)|Lift height (mm)
Hubgeschwindigkeit (mm/min)|Lift speed (mm/min)
Absenkgeschwindigkeit (mm/min)|Retract speed (mm/min)
Wartezeit vor Belichtung (s)|Wait before exposure (s)
Hohlraum aktivieren|Enable hollowing
Stützen automatisch erzeugen|Generate supports automatically
Stütz-Kontaktpunkte optimieren|Optimise support contact points
Modellabstand zum Raft / Bauplatte (mm)|Model clearance from raft / plate (mm)
Stützschaft-Dicke (mm)|Support shaft diameter (mm)
Dichtere Stützverteilung|Denser support placement
Stützen durch diagonale Streben verbinden|Connect supports using diagonal braces
Streben-Durchmesser (mm)|Brace diameter (mm)
Spitzen-Durchmesser (mm)|Tip diameter (mm)
Spitzenlänge (mm)|Tip length (mm)
Raft erzeugen|Generate raft
Raft an Modellkontur anpassen (Harz sparen)|Fit raft to model contour (save resin)
Raft-Unterkante anschrägen (leichter ablösen)|Bevel raft edge (easier removal)
Raft-Rand um Modellprojektion (mm)|Raft margin around projected model (mm)
Stützfußbreite (% des Schafts)|Foot width (% of shaft)
Stützfußhöhe (mm)|Foot height (mm)
Neuer Drucker|New printer
Druckertyp|Printer type
Vorlage|Template
Benutzerdefiniert|Custom
Eigener Drucker|Custom printer
Drucker anlegen|Add printer
Drucker entfernen|Remove printer
Lokale IPv4-Adresse (optional)|Local IPv4 address (optional)
Weboberfläche · Port|Web interface · port
Belichtungsmaske X spiegeln|Mirror exposure mask X
Belichtungsmaske Y spiegeln|Mirror exposure mask Y
Name|Name
Minimal|Minimal
Groß|Large
Rückseite|Rear
Zufällig|Random
Nächster Punkt|Nearest point
Linien|Lines
Gitter|Grid
Dreiecke|Triangles
Kubisch|Cubic
Adaptiv kubisch|Adaptive cubic
Konzentrisch|Concentric
Bereit · CPU-Berechnung · Maus: links auswählen / bearbeiten, leer drehen, Mitte klicken: Modus wechseln, Mitte ziehen: Kamera, Rad zoomen|Ready · CPU compute · mouse: left select/edit or rotate on empty space, middle click switch mode, middle drag pan, wheel zoom
Bausteine hinzufügen, Maße in mm bearbeiten und das 3D-Ergebnis prüfen. Massive Körper werden vereinigt, transparente Körper ziehen Material aus vorherigen Schritten ab.|Add blocks, edit dimensions in mm and inspect the 3D result. Solid bodies are united; transparent bodies subtract material from previous steps.
Farbe pro Baustein. Transparent = Material abziehen. Importierte Modelle können skaliert, verschoben, gedreht und als Schneidkörper benutzt werden. STL enthält keine Farben.|Colour per block. Transparent = subtract material. Imported models can be scaled, moved, rotated and used as cutters. STL does not include colours.
Warte auf Auswahl der Zuführung und Druckfreigabe.|Waiting for feed selection and print confirmation.
Bereite Druckfreigabe vor …|Preparing print confirmation …
Verwendete Projektfächer → physische ACE-Zuführung|Project slots used → physical ACE feed
Links: DorlaLix-Projektfarbe. Rechts: Zielfach wählen. Mehrere Projektfarben dürfen dieselbe Rolle verwenden; sie erhalten dann deren Farbe.|Left: DorlaLix project colour. Right: choose destination slot. Multiple project colours may use the same spool and will receive its colour.
Bitte alle Zielfächer auswählen.|Select all destination slots.
Letzter gestarteter Auftrag (physische Fächer)|Last started job (physical slots)
Rollenwechsel|Spool change
Rolle ummelden|Reassign spool
Nicht benötigt|Not required
Rest unbekannt|Remaining amount unknown
Zuführung nicht aktiv|Feed inactive
Noch nicht berechnet|Not calculated yet
Diesen laufenden Druck endgültig abbrechen?|Cancel this running print permanently?
Ich bin fertig!|I'm finished!
DorlaLix · Druck beendet|DorlaLix · Print completed
Speichern fehlgeschlagen|Saving failed
Resin-Export|Resin export
Resin · Hohlraum prüfen|Resin · check hollowing
Das Modell enthält Hohlräume, aber keine gesetzten Entleerungsöffnungen. Harz kann eingeschlossen bleiben.|The model contains hollow areas but no drain holes have been placed. Resin may remain trapped.
Datei trotzdem speichern?|Save the file anyway?
Bitte .pw0 oder .zip wählen.|Please select .pw0 or .zip.
PW0 ist nur für das Photon-Zero-Profil freigegeben.|PW0 is only enabled for the Photon Zero profile.
Resin · Stützen|Resin · supports
Manuell bearbeitete Stützen werden durch eine neue automatische Planung ersetzt. Fortfahren?|Manually edited supports will be replaced by a new automatic plan. Continue?
Keine weitere Rolle erfasst.|No other spool registered.
Für dieses Fach ist keine Rolle erfasst.|No spool registered for this slot.
Bitte zuerst eine eingelegte Rolle auswählen.|Select a mounted spool first.
Auswählen|Select
Einlegen|Mount
Tatsächlichen Verbrauch buchen|Record actual consumption
Verbrauch wirklich abbuchen|Subtract consumption
Verbrauch bestätigen|Confirm consumption
Rollenwechsel erkannt. Bitte die tatsächlich verbrauchte Rolle auswählen und ihren Teilverbrauch manuell erfassen.|Spool change detected. Select the spool actually used and manually enter its own consumption.
Vektoren ziehen|Pull vertices
DorlaLix · Vektoren ziehen|DorlaLix · Pull vertices
YDD exportieren …|Export YDD …
YDD speichern …|Save YDD …
X-Symmetrie|X symmetry
Drahtgitter|Wireframe
Einflussradius|Influence radius
Als STL-Netz übernehmen|Use as STL mesh
Netz übernehmen|Apply mesh
Links: gewähltes Werkzeug · Rechts: immer drehen · Mitte: verschieben · Rad: zoomen|Left: selected tool · Right: always rotate · Middle: pan · Wheel: zoom
Bitte einen Baustein auswählen.|Select a block first.
Bitte warten – YDD wird gespeichert …|Please wait – saving YDD …
YDD gespeichert und wieder eingelesen.|YDD saved and reloaded.
Statisches YDD gespeichert und wieder eingelesen.|Static YDD saved and reloaded.
Nicht gespeicherte Netzänderungen verwerfen?|Discard unsaved mesh edits?
Nur das sichtbare Netz übernehmen? Texturen, Skelett und LODs bleiben nur beim YDD-Export erhalten.|Use only the visible mesh? Textures, skeleton and LODs are retained only by YDD export.
Dateiendung .ydd erforderlich.|The .ydd file extension is required.
GPU (VBO)|GPU (VBO)
Renderer: WPF (Rückfall)|Renderer: WPF (fallback)
Renderer: OpenGL …|Renderer: OpenGL …";

    /// <summary>
    /// Built once when the class is first used. Each line is stripped of a trailing carriage
    /// return, so the table works whether the source stores LF or CRLF line ends. It is split at
    /// its first bar only, so an English side may itself contain a bar; lines without a bar are
    /// dropped. A German key must appear only once, as ToDictionary throws on a duplicate and the
    /// class would then fail to initialize.
    /// </summary>
    private static readonly Dictionary<string, string> Words = Translations.Split('\n', StringSplitOptions.RemoveEmptyEntries)
        .Select(s => s.TrimEnd('\r').Split('|', 2)).Where(a => a.Length == 2)
        .ToDictionary(a => a[0], a => a[1], StringComparer.Ordinal);

    /// <summary>
    /// Per-user settings file under the local application data folder; the path is recomputed on
    /// each access.
    /// </summary>
    private static string PathName => Path.Combine(System.Environment.GetFolderPath(
        System.Environment.SpecialFolder.LocalApplicationData), "DorlaLix", "language.txt");

    /// <summary>
    /// Loads the saved choice and starts the timer that keeps English windows up to date; it has to
    /// run on the UI thread before windows need translating.
    /// </summary>
    public static void Initialize()
    {
        // English applies only when the file exists and its trimmed content is exactly en. A
        // missing file, any other content or a read error leaves German, and the exception is
        // swallowed.
        try { English = File.Exists(PathName) && File.ReadAllText(PathName).Trim() == "en"; } catch { }
        // Polling catches windows opened and texts changed after the last pass. A new German text
        // can stay visible for up to one interval of 700 ms.
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        // In German mode the tick does nothing: restoring German happens once in Toggle, and new
        // texts from the application are already German.
        timer.Tick += (_, _) => { if (English) Refresh(); };
        timer.Start();
    }

    /// <summary>
    /// Switches the mode, saves it and relabels all open windows at once.
    /// </summary>
    public static void Toggle()
    {
        English = !English;
        // Creates the DorlaLix folder if needed and writes en or de. A failed write is ignored, so
        // the new mode still applies for this session, but the next start reads whatever the file
        // held before.
        try { Directory.CreateDirectory(Path.GetDirectoryName(PathName)!); File.WriteAllText(PathName, English ? "en" : "de"); } catch { }
        // Needed for the switch to German, since the timer runs no passes in that mode; for
        // English it avoids waiting for the next tick.
        Refresh();
    }

    /// <summary>
    /// Runs Apply on every window of the current application; the window collection belongs to the
    /// UI thread.
    /// </summary>
    public static void Refresh()
    {
        foreach (var window in System.Windows.Application.Current.Windows)
            Apply((Window)window);
    }

    /// <summary>
    /// Translates one display string, or returns it unchanged when nothing fits. The attempts run
    /// in this order: the whole string, the prefix before the first colon-space, the prefix before
    /// the first middle dot separator, then each line of a multi-line text. A text with a separator
    /// whose prefix is unknown still gets the later attempts.
    /// </summary>
    public static string Text(string s)
    {
        // German mode is the identity, which lets Property and the converter restore originals
        // simply by translating the stored source.
        if (!English) return s;
        if (Words.TryGetValue(s, out var text)) return text;
        // Prefix plus dynamic tail: for Abstand: 12.5 mm, the prefix Abstand is found and the
        // result is Distance: 12.5 mm, with the tail copied as is. Only the first occurrence is
        // tried, and i > 0 rejects a separator at the very start, which would leave an empty
        // prefix.
        int i = s.IndexOf(": ", StringComparison.Ordinal);
        if (i > 0 && Words.TryGetValue(s[..i], out text)) return text + s[i..];
        // The same rule applies to a middle dot label: Druckzeit · 1:20 has no colon-space, so
        // this step yields Print time · 1:20.
        i = s.IndexOf(" · ", StringComparison.Ordinal);
        if (i > 0 && Words.TryGetValue(s[..i], out text)) return text + s[i..];
        // Each line is translated on its own by a recursive call, so a line can itself use the
        // prefix rules; lines that match nothing stay German. Because the prefix steps run first,
        // a multi-line text whose first separator follows a known phrase returns from there with
        // its later lines untouched.
        if (s.Contains('\n'))
            return string.Join('\n', s.Split('\n').Select(line => line.Contains('\n') ? line : Text(line)));
        return s;
    }

    /// <summary>
    /// Translates or restores one string-valued property of one element and records what it did in
    /// originals. Trace for a button showing Slicen: the first English pass finds no entry,
    /// translates to Slice, sets it and stores (Slicen, Slice). The next pass sees Slice equal to
    /// Display, retranslates Slicen and changes nothing. After a switch to German, Text returns
    /// Slicen, which is set back, and the entry is removed.
    /// </summary>
    private static void Property(DependencyObject d, DependencyProperty p)
    {
        // Bound values are left to their binding, and non-string values are skipped; element
        // content is reached by the tree walk instead.
        if (BindingOperations.IsDataBound(d, p) || d.GetValue(p) is not string value) return;
        // GetOrCreateValue adds an empty map on the first visit, so every element examined gets
        // one even if nothing is translated.
        var map = originals.GetOrCreateValue(d);
        // If the value still equals what this class wrote, the stored German is the true source.
        // Any other value was set by the application since and becomes the new source; for
        // example, Drucken replacing an earlier Slice gives source Drucken and display Print.
        var source = map.TryGetValue(p, out var entry) && value == entry.Display ? entry.Source : value;
        string translated = Text(source);
        // SetCurrentValue changes the effective value without replacing the value source that set
        // it. The call is skipped when the text is already right, so repeated ticks cause no
        // change notifications.
        if (translated != value) d.SetCurrentValue(p, translated);
        // An entry is kept only while the shown text differs from its source. Otherwise it is
        // removed, so a later pass cannot mistake an equal text for one of its own.
        if (translated != source) map[p] = new(source, translated);
        else map.Remove(p);
    }

    /// <summary>
    /// Returns the single shared template whose TextBlock shows each item through Labels, building
    /// it on the first call.
    /// </summary>
    private static DataTemplate StringTemplate()
    {
        if (englishItems is not null) return englishItems;
        var text = new FrameworkElementFactory(typeof(TextBlock));
        // A binding without a path binds to the data context, which for a generated item is the
        // item itself, so the string item is what reaches the converter.
        text.SetBinding(TextBlock.TextProperty, new Binding { Converter = new Labels() });
        var template = new DataTemplate { VisualTree = text };
        englishItems = template;
        return template;
    }

    /// <summary>
    /// Walks the logical tree of one window and applies Property to its text-carrying properties.
    /// Template parts live only in the visual tree and are not visited. Strings held as items are
    /// not dependency objects and are filtered out, which is why combo boxes get the item template
    /// and grid columns are handled explicitly.
    /// </summary>
    public static void Apply(Window w)
    {
        // Guards against visiting a node twice when the same object is reported under more than
        // one parent.
        var seen = new HashSet<DependencyObject>();
        void Walk(DependencyObject d)
        {
            if (!seen.Add(d)) return;
            // The children are copied before any property of this node changes, so the walk covers
            // the children as they were and not a collection altered by those changes.
            var children = LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>().ToArray();
            // A control may match several checks: a Window is also a ContentControl, and an
            // expander or group box gets both its content and its header handled.
            if (d is Window) Property(d, Window.TitleProperty);
            if (d is TextBlock) Property(d, TextBlock.TextProperty);
            if (d is ContentControl) Property(d, ContentControl.ContentProperty);
            if (d is HeaderedContentControl) Property(d, HeaderedContentControl.HeaderProperty);
            if (d is HeaderedItemsControl) Property(d, HeaderedItemsControl.HeaderProperty);
            // Every framework element is checked for a string tooltip; tooltips given as objects
            // are skipped by Property.
            if (d is FrameworkElement) Property(d, FrameworkElement.ToolTipProperty);
            // Only combo boxes that show their items directly are handled; WPF does not allow an
            // ItemTemplate together with a DisplayMemberPath.
            if (d is ComboBox combo && string.IsNullOrEmpty(combo.DisplayMemberPath))
            {
                // In English, the shared template is installed only when the box has no template
                // of its own and all its items are strings; an empty box is skipped and picked up
                // by a later tick once it has items. In German, only the shared instance is
                // removed, which brings back the default item display. The null check keeps boxes
                // without any template from matching before the shared template has been built.
                if (English && combo.ItemTemplate is null && combo.Items.Count > 0
                    && combo.Items.Cast<object>().All(i => i is string))
                    combo.ItemTemplate = StringTemplate();
                else if (!English && combo.ItemTemplate == englishItems && englishItems is not null)
                    combo.ClearValue(ItemsControl.ItemTemplateProperty);
            }
            // Column headers of a GridView belong to the view, not the logical tree, so each
            // string header is handled here; non-string headers are skipped by Property.
            if (d is ListView { View: GridView grid })
                foreach (var column in grid.Columns) Property(column, GridViewColumn.HeaderProperty);
            // Recursion goes depth first over the snapshot taken above.
            foreach (var child in children) Walk(child);
        }
        // Starts at the window itself, so its title is handled too.
        Walk(w);
    }
}
