/*
 * Translates user-interface text between Norwegian and English at run time by rewriting the text
 * of controls, menu items, combo-box items, grid column headers and property-grid labels. A static
 * phrase table fills two dictionaries, one for each direction. Translate tries, in order, an exact
 * lookup, per-line and per-filter-part splitting, pattern rules in Dynamic, and a "label: rest"
 * split. Attach registers a form and stores each control's untranslated text in per-object state,
 * and hooks TextChanged, ControlAdded and combo events so that later changes are translated too.
 * Setting Language re-applies every live registered form and then raises Changed, while the
 * applying flag keeps the class's own writes from being taken as new source text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Windows.Forms;

namespace Renremex
{
    /// <summary>
    /// All state is held in static fields, so the current language and the registered forms are
    /// shared by the whole process. Apply moves itself onto a form's thread with BeginInvoke; the
    /// other members touch controls directly on the calling thread.
    /// </summary>
    public static class L
    {
        /// <summary>
        /// Keyed by the Norwegian phrase, with the English text as the value, and used when the
        /// language is "en". Source text written in Norwegian is therefore shown in English. The
        /// comparison is ordinal, so case, accents and spacing must match exactly: "klar" does not
        /// find "Klar".
        /// </summary>
        static readonly Dictionary<string, string> English = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// The reverse map, English to Norwegian, used when the language is "nb". It turns text
        /// that is already English, either authored that way or translated earlier, into Norwegian.
        /// It is built from the same Add calls, so it only knows the phrases listed in the static
        /// constructor.
        /// </summary>
        static readonly Dictionary<string, string> Norwegian = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Per-control state in a weak table. An entry lives as long as its control and does not
        /// keep a closed control reachable.
        /// </summary>
        static readonly ConditionalWeakTable<Control, TextState> Controls = new ConditionalWeakTable<Control, TextState>();
        /// <summary>
        /// Tool strip items are not Controls, so their state is kept in a table of its own.
        /// </summary>
        static readonly ConditionalWeakTable<ToolStripItem, TextState> MenuItems = new ConditionalWeakTable<ToolStripItem, TextState>();
        /// <summary>
        /// Weak references to the forms passed to Attach. ApplyAll walks this list and drops
        /// entries whose form has been collected or disposed.
        /// </summary>
        static readonly List<WeakReference> Forms = new List<WeakReference>();
        /// <summary>
        /// Types whose TypeDescriptor provider has already been wrapped in LocalizedProvider.
        /// HashSet.Add returns false for a type already present, which stops a second wrapper from
        /// being stacked on the same type.
        /// </summary>
        static readonly HashSet<Type> PropertyTypes = new HashSet<Type>();
        /// <summary>
        /// True while this class itself writes Text or Items. The change handlers check it and
        /// ignore those writes, so a translated string is never recorded as the new source text and
        /// a translate, write, event cycle cannot recurse.
        /// </summary>
        static bool applying;
        /// <summary>
        /// Set only around PropertyGrid.Refresh in ApplyPropertyGrid, where it blocks the re-entry
        /// described there.
        /// </summary>
        static bool refreshingGrid;
        /// <summary>
        /// Only ever "en" or "nb", because the setter normalizes every value to one of these. With
        /// the default "en", Norwegian source strings are shown in English until the language
        /// changes.
        /// </summary>
        static string language = "en";

        /// <summary>
        /// Raised only on a real change of language, after ApplyAll has finished, so handlers that
        /// read control text see it already in the new language. The sender is null because the
        /// class is static.
        /// </summary>
        public static event EventHandler Changed;

        public static string Language
        {
            get { return language; }
            set
            {
                // A null value falls back to "en". Any value that starts with "nb", ignoring case
                // ("nb", "nb-NO", "NB"), or equals "no" exactly becomes "nb". Everything else,
                // including "nn" and "no-NO", becomes "en".
                string requested = value ?? "en";
                string normalized = requested.StartsWith("nb", StringComparison.OrdinalIgnoreCase) ||
                                     requested.Equals("no", StringComparison.OrdinalIgnoreCase)
                    ? "nb" : "en";
                // Setting the current language again does nothing: the forms are not walked again
                // and Changed is not raised.
                if (normalized == language) return;
                // The field is assigned before ApplyAll runs because Translate reads it to pick
                // its dictionary.
                language = normalized;
                ApplyAll();
                // The delegate is copied to a local first, so a handler removed between the null
                // check and the call cannot leave a null reference to invoke.
                var changed = Changed;
                if (changed != null) changed(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Fills both dictionaries once, before any member of the class is first used. Each pair is
        /// given as (Norwegian, English). Besides single labels, the keys include multi-line
        /// messages, menu text padded with spaces and complete file-dialog filter strings. All keys
        /// are matched whole and ordinally, and a whole-string entry always wins over any splitting
        /// rule in Translate.
        /// </summary>
        static L()
        {
            Add("Åpne", "Open");
            Add("Lim inn", "Paste");
            Add("Bibliotek", "Library");
            Add("Lagre prosjekt", "Save project");
            Add("Eksporter ▾", "Export ▾");
            Add("+  Nytt skjermbilde ▾", "+  Capture ▾");
            Add("↶ Angre", "↶ Undo");
            Add("↷ Gjenta", "↷ Redo");
            Add("Bilde ▾", "Image ▾");
            Add("Les tekst", "Read text");
            Add("Skjul data", "Redact data");
            Add("Visning", "View");
            Add("Tilpass", "Fit");
            Add("Klar", "Ready");
            Add("MERKEVERKTØY", "ANNOTATION TOOLS");
            Add("Velg / flytt", "Select / move");
            Add("Datapunkt", "Review point");
            Add("Beskjær", "Crop");
            Add("Ramme", "Rectangle");
            Add("Ellipse", "Ellipse");
            Add("Pil", "Arrow");
            Add("Linje", "Line");
            Add("Forklaring", "Callout");
            Add("Tekst", "Text");
            Add("Trinn", "Step");
            Add("Markering", "Highlight");
            Add("Penn", "Pen");
            Add("Stempel", "Stamp");
            Add("Forstørr", "Magnify");
            Add("Pikseler", "Pixelate");
            Add("Skjul felt", "Redact");
            Add("?  Hjelp og hurtigtaster", "?  Help and shortcuts");
            Add("EGENSKAPER", "PROPERTIES");
            Add("Farge", "Color");
            Add("Velg farge …", "Choose color …");
            Add("Linjetykkelse", "Stroke width");
            Add("Tekststørrelse", "Text size");
            Add("Fylt form", "Filled shape");
            Add("Slett markering", "Delete annotation");
            Add("Foran", "Bring to front");
            Add("Bak", "Send to back");
            Add("PROSJEKT", "PROJECT");
            Add("Emneord · skill med komma", "Tags · separate with commas");
            Add("SKJERMFANGST", "CAPTURE");
            Add("Ta med musepekeren", "Include cursor");
            Add("Forsinkelse (sekunder)", "Delay (seconds)");
            // Keys that contain "\n" are matched as a whole. Translate replaces "\r\n" with "\n"
            // before the lookup, so source text with Windows line breaks still finds this entry.
            Add("Ctrl+Shift+A tar et nytt utsnitt.\nAlt lagres lokalt på denne PC-en.", "Ctrl+Shift+A captures a new region.\nCaptures stay on this PC.");
            Add("Hurtigtasten Ctrl+Shift+A er opptatt. Bruk Nytt skjermbilde.", "Ctrl+Shift+A is already in use. Use the Capture button.");
            Add("Dra for å flytte. Dobbeltklikk tekst for å endre. Høyreklikk for å sette peker på en valgt forklaringsboks.", "Drag to move. Double-click text to edit it. Right-click to place the pointer of a selected callout.");
            Add("Dra et rektangel over utsnittet du vil beholde. Ctrl+Z angrer beskjæringen.", "Drag a rectangle around the area to keep. Ctrl+Z undoes the crop.");
            Add("Klikk og skriv. Velg boksen med Velg / flytt, og høyreklikk der pekeren skal treffe.", "Click and enter text. Select the box with Select / move, then right-click to set its pointer.");
            Add("Klikk for å sette neste nummer. Dobbeltklikk et nummer for å bruke bokstaver.", "Click to add the next number. Double-click a number to use letters instead.");
            Add("Dra rundt en detalj for 2× forstørrelse. Flytt sirkelen med Velg / flytt; høyreklikk for å endre kildepunkt.", "Drag around a detail to magnify it 2×. Move the circle with Select / move; right-click to change its source.");
            Add("Dra over innhold som skal pikseleres. Bruk Skjul felt for heldekkende skjuling.", "Drag over content to pixelate it. Use Redact for an opaque cover.");
            Add("Dra over innhold som skal skjules. Del PNG/PDF; .klipp beholder originalbildet.", "Drag over content to hide it. Share PNG/PDF; .klipp retains the original image.");
            Add("Dra en firkant rundt datafeltet. Fyll inn nummer, overskrift og kommentar. Boksen og linjepunktene kan flyttes etterpå.", "Draw a rectangle around the data field. Enter its number, heading and comment. Move the box and line points afterwards.");
            Add("Dra hjørner, bokser, nummer og linjepunkter. Alt+dra flytter hele datapunktet. Dobbeltklikk redigerer teksten.", "Drag corners, boxes, number badges and line points. Alt+drag moves the whole review point. Double-click to edit text.");
            Add("Dra hjørner, bokser, nummer og linjepunkter. Alt+dra flytter hele datapunktet. Dobbeltklikk åpner alle innstillinger.", "Drag corners, boxes, number badges and line points. Alt+drag moves the whole review point. Double-click for all settings.");
            Add("Dra på bildet for å tegne. Velg farge og stil nedenfor. Markeringene kan flyttes senere.", "Drag on the image to draw. Choose a color and style below. Move annotations afterwards.");
            Add("Symbol / stempel", "Symbol / stamp");
            Add("Rediger tekst", "Edit text");
            Add("Uten navn", "Untitled");
            Add("Nytt skjermbilde", "Untitled capture");
            Add("Skjermbilde", "Capture");
            Add("  ·  ulagrede endringer", "  ·  unsaved changes");
            Add("  ·  lagret", "  ·  saved");
            Add("Prosjektet er lagret i biblioteket", "Project saved in the library");
            Add("Kunne ikke lagre prosjektet", "Could not save the project");
            Add("Kunne ikke åpne filen", "Could not open the file");
            Add("Bilder og prosjekter", "Images and projects");
            Add("Alle filer", "All files");
            Add("Bilder", "Images");
            Add("PNG-bilde", "PNG image");
            Add("JPEG-bilde", "JPEG image");
            Add("PDF-dokument", "PDF document");
            // The complete filter is listed so that the exact string is found in a single lookup.
            // A filter that is not listed is still translated description by description through
            // the '|' rule in Translate.
            Add("Bilder og prosjekter|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.klipp|Alle filer|*.*",
                "Images and projects|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.klipp|All files|*.*");
            Add("PNG-bilde|*.png|JPEG-bilde|*.jpg|PDF-dokument|*.pdf|Bitmap|*.bmp",
                "PNG image|*.png|JPEG image|*.jpg|PDF document|*.pdf|Bitmap|*.bmp");
            Add("Bildet kan være opptil 32 767 piksler per side og 60 millioner piksler totalt.", "The image can be up to 32,767 pixels per side and 60 megapixels in total.");
            Add("Utklippstavlen inneholder ikke et bilde.", "The clipboard does not contain an image.");
            Add("Kunne ikke lime inn", "Could not paste");
            // The run of spaces is part of the key, so the padding in the source text must match
            // exactly for the lookup to succeed.
            Add("Område                    Ctrl+Shift+A", "Region                    Ctrl+Shift+A");
            Add("Hele skjermen", "Entire desktop");
            Add("Et programvindu", "An application window");
            Add("Nøyaktig størrelse …", "Exact dimensions …");
            Add("Nøyaktig utsnitt", "Exact-size region");
            Add("Bredde (px)", "Width (px)");
            Add("Høyde (px)", "Height (px)");
            Add("Intervallfangst …", "Interval capture …");
            Add("Tomt lerret …", "Blank canvas …");
            Add("Tomt lerret", "Blank canvas");
            Add("Nytt lerret", "New canvas");
            Add("Bredde", "Width");
            Add("Høyde", "Height");
            Add("Kunne ikke lage lerret", "Could not create the canvas");
            Add("Skjermbildet er klart. Velg et verktøy for å merke det.", "Capture ready. Select a tool to annotate it.");
            Add("Skjermfangsten feilet", "Capture failed");
            Add("Lagre bilde / PDF …", "Save image / PDF …");
            Add("Kopier bilde til utklippstavlen", "Copy image to clipboard");
            Add("Bildet er kopiert. Lim det inn i Word, Teams eller e-post.", "Image copied. Paste it into Word, Teams or an email.");
            Add("Lagre redigerbart prosjekt som …", "Save editable project as …");
            Add("Lag veiledning av bilder …", "Create a guide from images …");
            Add("Eksporten feilet", "Export failed");
            Add("Utvid lerretet …", "Extend canvas …");
            Add("Endre størrelse …", "Resize …");
            Add("Roter 90° med klokken", "Rotate 90° clockwise");
            Add("Fjern vannrett stripe …", "Remove horizontal strip …");
            Add("Sett sammen bilder …", "Combine images …");
            Add("Legg på ramme …", "Add border …");
            Add("Bildet er beskåret. Ctrl+Z angrer.", "Image cropped. Ctrl+Z undoes the change.");
            Add("Utvid lerretet", "Extend canvas");
            Add("Ekstra plass til høyre (px)", "Extra space on the right (px)");
            Add("Ekstra plass nederst (px)", "Extra space at the bottom (px)");
            Add("Kunne ikke utvide lerretet", "Could not extend the canvas");
            Add("Endre bildestørrelse", "Resize image");
            Add("Kunne ikke endre størrelse", "Could not resize the image");
            Add("Hele bildet er rotert. Markeringene er slått sammen med bildet. Ctrl+Z gjenoppretter dem.", "Image rotated. Annotations are flattened into the image. Ctrl+Z restores them.");
            Add("Fjern vannrett stripe", "Remove horizontal strip");
            Add("Start fra toppen (px)", "Start from top (px)");
            Add("Høyde på stripen (px)", "Strip height (px)");
            Add("Stripen må ligge innenfor bildet.", "The strip must be inside the image.");
            Add("Stripen er fjernet og markeringene slått sammen. Ctrl+Z angrer.", "Strip removed and annotations flattened. Ctrl+Z undoes the change.");
            Add("Velg bilder som skal legges til høyre", "Choose images to add on the right");
            Add("Bildene er satt sammen. Ctrl+Z gjenoppretter de redigerbare markeringene.", "Images combined. Ctrl+Z restores the editable annotations.");
            Add("Kunne ikke kombinere bilder", "Could not combine images");
            Add("Legg på ramme", "Add border");
            Add("Rammebredde (px)", "Border width (px)");
            Add("Leser tekst med Windows OCR …", "Reading text with Windows OCR …");
            Add("Bildet ble endret mens tekstgjenkjenning pågikk. Prøv igjen.", "The image changed during text recognition. Try again.");
            Add("Gjenkjent tekst · kontroller resultatet", "Recognized text · check the result");
            Add("Kopier teksten", "Copy text");
            Add("Ingen e-postadresser, telefonnumre eller IP-adresser ble funnet. Skjul eventuelt manuelt.", "No email addresses, phone numbers or IP addresses were found. Redact manually if needed.");
            Add("Tekstgjenkjenning er ikke tilgjengelig", "Text recognition is unavailable");
            Add("Intervallfangst av hele skjermen", "Interval capture of the desktop");
            Add("Sekunder mellom hvert bilde", "Seconds between captures");
            Add("Antall bilder", "Number of captures");
            Add("Intervallfangsten stoppet", "Interval capture stopped");
            Add("Stopp intervallfangst", "Stop interval capture");
            Add("Siste intervallbilde", "Last interval capture");
            Add("Intervallfangsten er avsluttet. Bildene ligger i biblioteket.", "Interval capture finished. The images are in the library.");
            Add("Velg bilder i rekkefølge til veiledningen", "Choose guide images in order");
            Add("Tittel på veiledningen", "Guide title");
            Add("Arbeidsveiledning", "Work guide");
            Add("Veiledning", "Guide");
            Add("Veiledningen er klar. Eksporter til PDF eller PNG.", "Guide ready. Export it as PDF or PNG.");
            Add("Kunne ikke lage veiledningen", "Could not create the guide");
            Add("Bruk", "Apply");
            Add("Avbryt", "Cancel");
            Add("Hjelp", "Help");
            Add("Ditt bibliotek", "Your library");
            Add("Søk etter tittel eller emneord", "Search by title or tag");
            Add("Ingen bilder funnet. Lagre et prosjekt for å legge det i biblioteket.", "No images found. Save a project to add it to the library.");
            Add("Pause", "Pause");
            Add("Fortsett", "Resume");
            Add("Stopp og lagre", "Stop and save");
            Add("Lagre skjermopptak (uten lyd)", "Save screen recording (no audio)");
            Add("MJPEG-video (*.avi)|*.avi", "MJPEG video (*.avi)|*.avi");
            Add("Skjermopptak", "Screen recording");
            Add("Vil du velge et område?\n\nJa: marker opptaksområdet.\nNei: ta opp hele hovedskjermen.\n\nVideo lagres som AVI uten lyd. Maksimal bredde er 1600 px.", "Would you like to select a region?\n\nYes: select the recording region.\nNo: record the entire primary screen.\n\nVideo is saved as AVI without audio, up to 1600 px wide.");
            Add("Opptaket feilet", "Recording failed");
            Add("Opptaket ble avbrutt", "Recording interrupted");
            Add("Opptak ferdig", "Recording complete");
            Add("DATAPUNKTER", "REVIEW POINTS");
            Add("Velg datapunkt", "Select review point");
            Add("Rediger punkt", "Edit point");
            Add("Fra ramme", "From rectangle");
            Add("Kommentarplassering", "Comment position");
            Add("Til høyre", "To the right");
            Add("Til venstre", "To the left");
            Add("Over", "Above");
            Add("Under", "Below");
            Add("Plasser", "Place");
            Add("Ordne kommentarbokser", "Arrange comment boxes");
            Add("Kunne ikke tilpasse datapunktet", "Could not fit the review point");
            Add("Ingen datapunkter ennå", "No review points yet");
            Add("Kunne ikke opprette datapunktet", "Could not create the review point");
            Add("Kunne ikke oppdatere datapunktet", "Could not update the review point");
            Add("Kunne ikke plassere kommentaren", "Could not position the comment");
            Add("Kommentarboksene er ordnet etter datafeltenes rekkefølge. Numrene er beholdt.", "Comment boxes are arranged in data-field order. Their numbers are retained.");
            Add("Kunne ikke ordne kommentarboksene", "Could not arrange the comment boxes");
            Add("Nytt datapunkt", "New review point");
            Add("Kommentar", "Comment");
            Add("Nummer eller bokstav", "Number or letter");
            Add("Overskrift", "Heading");
            Add("Plassering av kommentarboks", "Comment box position");
            Add("Behold plasseringen", "Keep current position");
            Add("Over datafeltet", "Above the data field");
            Add("Under datafeltet", "Below the data field");
            Add("Bruk eget kommentarfelt utenfor bildet", "Use a comment margin outside the image");
            Add("Plassering og alle linjepunkter kan også redigeres i fanene over.", "Edit positions and all line points in the other tabs.");
            Add("Plassering og størrelse", "Position and size");
            Add("Koordinatene er i bildepiksler. Hvert nummermerke har en egen plassering.", "Coordinates are image pixels. Each number badge has its own position.");
            Add("Forbindelseslinje", "Connector line");
            Add("Legg til knekkpunkt", "Add bend point");
            Add("Fjern knekkpunkt", "Remove bend point");
            Add("Første og siste punkt er linjens ender. Legg til punkter for å bøye linjen.", "The first and last points are the line ends. Add points to bend the line.");
            Add("Opprett datapunkt", "Create review point");
            Add("Lagre endringer", "Save changes");
            Add("Skriv gyldige X- og Y-koordinater for hvert linjepunkt.", "Enter valid X and Y coordinates for every line point.");
            Add("Linjen", "Line");
            Add("Endepunktene beholdes. Velg et punkt mellom endene for å fjerne det.", "The endpoints must remain. Select an intermediate point to remove it.");
            Add("Datapunktet må ha et nummer eller en bokstav.", "The review point needs a number or letter.");
            Add("Skriv en overskrift eller en kommentar.", "Enter a heading or comment.");
            Add("Datafeltet må være minst 12 × 12 px, kommentarboksen minst 100 × 60 px og nummermerket mellom 16 og 200 px.", "The data field must be at least 12 × 12 px, the comment box at least 100 × 60 px, and the badge 16–200 px.");
            Add("Kontroller datapunktet", "Check the review point");
            Add("Ugyldig koordinat.", "Invalid coordinate.");
            Add("Maksimal diameter er 200 px.", "The maximum diameter is 200 px.");
            Add("1. Markert datafelt", "1. Marked data field");
            Add("Venstre (X)", "Left (X)");
            Add("Topp (Y)", "Top (Y)");
            Add("2. Kommentarboks", "2. Comment box");
            Add("3. Nummer ved datafelt", "3. Data-field number");
            Add("Senter X", "Center X");
            Add("Senter Y", "Center Y");
            Add("4. Nummer ved kommentar", "4. Comment number");
            Add("5. Nummermerker", "5. Number badges");
            Add("Diameter (px)", "Diameter (px)");
            Add("Vinduet er ikke tilgjengelig. Åpne vinduet og prøv igjen.", "The window is unavailable. Open it and try again.");
            Add("Windows lot ikke programmet hente vinduet til forgrunnen. Klikk på vinduet og prøv igjen.", "Windows could not bring that window to the foreground. Click it and try again.");
            Add("Vinduet ble lukket før skjermbildet kunne tas.", "The window closed before it could be captured.");
            Add("Vinduet ligger utenfor skjermen.", "The window is outside the desktop.");
            Add("Utsnittet må være minst 1 × 1 piksel og passe innenfor skjermen.", "The region must be at least 1 × 1 pixel and fit inside the desktop.");
            Add("Klikk for å ta utsnitt   ·   Esc avbryter", "Click to capture   ·   Esc cancels");
            Add("Dra for å velge område   ·   Esc avbryter", "Drag to select a region   ·   Esc cancels");
            Add("Et opptak er allerede i gang.", "A recording is already running.");
            Add("Opptaksområdet er for lite.", "The recording region is too small.");
            Add("Velg en videofil.", "Choose a video file.");
            Add("Windows mangler JPEG-kodeken.", "Windows could not find the JPEG codec.");
            Add("Opptaket nådde AVI-grensen på 3,9 GB. Start et nytt opptak for å fortsette.", "The recording reached the 3.9 GB AVI limit. Start a new recording to continue.");
            Add("Bildet må være mindre enn 32 768 piksler per side og 80 megapiksler totalt.", "The image must be below 32,768 pixels per side and 80 megapixels in total.");
            Add("Dokumentet har ikke noe bilde.", "The document has no image.");
            Add("Det finnes ikke noe bilde å lagre.", "There is no image to save.");
            Add("Prosjektfilen finnes ikke.", "The project file does not exist.");
            Add("Prosjektfilen er for stor (maksimalt 256 MB).", "The project file is too large (maximum 256 MB).");
            Add("Prosjektfilen kunne ikke leses.", "The project file could not be read.");
            Add("Dette er ikke en støttet prosjektfil for RenvoRio Snipping tool.", "This is not a supported RenvoRio Snipping tool project.");
            Add("Prosjektfilen mangler bilde.", "The project file has no image.");
            Add("Prosjektfilen har for mange markeringer.", "The project file has too many annotations.");
            Add("Bildet i prosjektfilen kunne ikke åpnes.", "The image in the project could not be opened.");
            Add("Prosjektet inneholder ugyldige markeringer.", "The project contains invalid annotations.");
            Add("Prosjektet inneholder et ukjent merkeverktøy.", "The project contains an unknown annotation tool.");
            Add("Prosjektet inneholder ugyldige tegnepunkter.", "The project contains invalid drawing points.");
            Add("Prosjektet inneholder et ugyldig kommentarområde eller forbindelseslinje.", "The project contains an invalid comment box or connector line.");
            Add("Et datapunkt har ugyldig nummer eller for lang kommentar.", "A review point has an invalid number or an overly long comment.");
            Add("OCR-verktøyet mangler. Behold tools-mappen ved siden av RenvoRio Snipping tool.exe, eller bygg programmet på nytt.", "The OCR helper is missing. Keep the tools folder next to RenvoRio Snipping tool.exe or reinstall the application.");
            Add("Tekstgjenkjenningen brukte for lang tid. Prøv et mindre utsnitt.", "Text recognition timed out. Try a smaller region.");
            Add("Kontroller at en språkpakke for tekstgjenkjenning er installert i Windows.", "Check that a Windows OCR language pack is installed.");
            Add("OCR-resultatet kunne ikke leses.", "The OCR result could not be read.");
            Add("Ugyldig filsti.", "Invalid file path.");
            Add("Innstillinger", "Settings");
            Add("Lisens", "License");
            Add("Lisens og innstillinger", "License and settings");
            Add("Språk", "Language");
            Add("Engelsk", "English");
            Add("Norsk", "Norwegian");
            Add("Innstillinger ▾", "Settings ▾");
            Add("Ulagrede endringer", "Unsaved changes");
            Add("Denne hurtigtasten er allerede i bruk. Velg en annen hurtigtast i Innstillinger.", "This shortcut is already in use. Choose another shortcut in Settings.");
            Add("Demoen kan ikke lagre redigerbare prosjekter. Eksporter et vannmerket bilde før du fortsetter?", "The demo cannot save editable projects. Export a watermarked image before continuing?");
            Add("Demobegrensning", "Demo limit");
            Add("Demoen tillater opptil 3 datapunkter per bilde. Aktiver en lisens for ubegrenset antall datapunkter.", "The demo allows up to 3 review points per image. Activate a license for unlimited review points.");
            Add("Aktiver", "Activate");
            Add("Aktiver lisens", "Activate license");
            Add("Lisensnøkkel", "License key");
            Add("Maskin-ID", "Machine ID");
            Add("Kopier maskin-ID", "Copy machine ID");
            Add("Lisensiert", "Licensed");
            Add("Demo", "Demo");
            Add("Eier", "Owner");
            Add("Lukk", "Close");
            Add("Lagre", "Save");
            Add("Om programmet", "About");
            Add("Hurtigtast", "Hotkey");
            Add("Global hurtigtast", "Global hotkey");
            Add("Bruk hurtigtast", "Apply hotkey");
            Add("Aktiverer …", "Activating …");
            Add("Lisensstatus", "License status");
            Add("Demobegrensninger", "Demo limitations");
            Add("Tilbakestill", "Reset");
            Add("Gjenopprett standard", "Restore default");
            Add("Angi en gyldig lisensnøkkel.", "Enter a valid license key.");
            Add("En aktivering pågår allerede.", "An activation request is already in progress.");
            Add("Nettaktivering er ikke tilgjengelig i denne utgaven. Kontakt RenvoRio AS.", "Online activation is not available for this build. Contact RenvoRio AS.");
            Add("Denne lisensnøkkelen er allerede aktivert på en annen maskin og kan ikke brukes på nytt.", "This license key has already been activated on another machine and cannot be reused.");
            Add("Aktiveringen er fullført. Lisensen er nå knyttet til denne maskinen.", "Activation completed. This license is now bound to this machine.");
            Add("Installer lisensutgaven for å aktivere denne PC-en.", "Install the licensed edition to activate this PC.");
            Add("Lisensnøkkelen ble ikke godtatt. Kontroller nøkkelen og prøv igjen.", "The license key was not accepted. Check the key and try again.");
            Add("Aktiveringstjenesten kunne ikke nås. Kontroller tilkoblingen og prøv igjen.", "The activation service could not be reached. Check your connection and try again.");
            Add("For mange aktiveringsforsøk. Vent litt og prøv igjen.", "Too many activation attempts. Wait a moment and try again.");
            Add("Denne lisensen er deaktivert eller gjelder ikke for dette produktet. Kontakt RenvoRio AS.", "This license is disabled or is not valid for this product. Contact RenvoRio AS.");
            Add("Lagring av redigerbare prosjekter krever lisens. Demoeksporter har permanente demovannmerker.", "Editable project saving is available in the licensed edition. Demo exports contain permanent demo watermarks.");
            Add("Biblioteket med lagrede skjermbilder krever lisens.", "The saved capture library is available in the licensed edition.");
            Add("Tekstgjenkjenning og automatisk skjuling krever lisens.", "Text recognition and automatic redaction are available in the licensed edition.");
            Add("Intervallfangst og satsvis behandling krever lisens.", "Interval capture and batch workflows are available in the licensed edition.");
            Add("Denne aktiveringen har utløpt. Koble til aktiveringstjenesten og aktiver igjen.", "This activation has expired. Connect to the activation service and activate again.");
            Add("DEMOVERSJON", "DEMO EDITION");
            Add("Aktiver for å fjerne vannmerker og begrensninger.", "Activate to remove watermarks and limitations.");
            Add("Maskinbundet lisens", "Machine-bound license");
            Add("Åpne redigering", "Open editor");
            Add("Ta skjermutsnitt", "Capture region");
            Add("Avslutt", "Exit");
            Add("Innstillinger / språk / hurtigtast", "Settings / language / shortcut");
            Add("Demonstrer funksjoner", "Demonstrate features");
            Add("Om RenvoRio AS", "About RenvoRio AS");
            Add("Utgave", "Edition");
            Add("Demobegrensninger: 3 datapunkter, vannmerkede eksporter opptil 1200 px og 10-sekunders videoer. Lagring av redigerbare prosjekter, bibliotek, OCR og intervallfangst krever aktivering.", "Demo limits: 3 review points, watermarked exports up to 1200 px, 10-second videos. Editable project saving, library, OCR and interval capture require activation.");
            Add("Ta et utsnitt, åpne et bilde eller lim inn med Ctrl+V. Innstillinger inneholder språk, hurtigtast og aktivering.", "Capture a region, open an image or paste with Ctrl+V. Settings contains language, shortcut and activation.");
            Add("Produktdemonstrasjon", "Product walkthrough");
            Add("Syntetisk innhold · velg og rediger datapunktene", "Synthetic content · select and edit the review points");
            Add("ELEMENT", "ITEM");
            Add("BESKRIVELSE", "DESCRIPTION");
            Add("STATUS", "STATUS");
            Add("Eksempelkomponent", "Sample component");
            Add("KONTROLLER", "REVIEW");
            Add("KLAR", "READY");
            Add("Funksjonsdemonstrasjon", "Feature demonstration");
            Add("Kommenter et datafelt", "Review a data field");
            Add("Flytt og endre størrelse", "Move and resize");
            Add("Rediger hvert punkt", "Edit every point");
            Add("Tegn en firkant. Legg til et nummer, en overskrift og en kommentar.", "Draw a rectangle. Add a number, heading and comment.");
            Add("Dra boksen, nummermerkene og hjørnehåndtakene uavhengig av hverandre.", "Drag the box, numbered badges and corner handles independently.");
            Add("Dobbeltklikk for å redigere tekst, nøyaktige koordinater og knekkpunkter.", "Double-click to edit text, exact coordinates and connector bends.");
            Add("Demonstrasjonen lages i minnet. Demoeksporter har alltid vannmerker.", "Demonstration is generated in memory. Demo exports always contain watermarks.");
            Add("Preferanser", "Preferences");
            Add("Norsk (bokmål)", "Norwegian (Bokmal)");
            Add("Global hurtigtast for skjermfangst", "Global capture shortcut");
            Add("Klikk i feltet og trykk hurtigtasten. Hold programmet åpent for å ta bilder fra andre programmer.", "Click the field, then press your shortcut. Keep the app running to capture from other programs.");
            Add("Start med Windows", "Start with Windows");
            Add("Lisens og aktivering", "License and activation");
            Add("Lagre innstillinger", "Save settings");
            Add("Denne hurtigtasten er allerede i bruk. Velg en annen hurtigtast.", "This shortcut is already in use. Choose another shortcut.");
            Add("Hurtigtasten er utilgjengelig", "Shortcut unavailable");
            Add("Innstillingene kunne ikke lagres", "Settings could not be saved");
            Add("Lisensiert utgave", "Licensed edition");
            Add("Demoutgave", "Demo edition");
            Add("Én lisens aktiverer én PC. Samme kode kan ikke aktivere en annen PC. Reaktivering på den opprinnelige PC-en er tillatt.", "One license activates one PC. The same code cannot activate a different PC. Reactivation on the original PC is allowed.");
            Add("Denne PC-en er aktivert.", "This PC is activated.");
            Add("Aktiver denne PC-en", "Activate this PC");
            Add("Kontakter aktiveringstjenesten ...", "Contacting the activation service...");
            Add("Lisens aktivert", "License activated");
            Add("Lisensen kontrolleres hver sjuende dag.", "The license is checked every seven days.");
            Add("Frakoblet tilgang til", "Offline access until");
            Add("Ctrl+Shift+A  Nytt skjermutsnitt (også utenfor programmet)", "Ctrl+Shift+A  Capture a new region (also outside the application)");
            Add("Ctrl+O  Åpne bilde eller prosjekt", "Ctrl+O  Open image or project");
            Add("Ctrl+V  Lim inn bilde", "Ctrl+V  Paste image");
            Add("Ctrl+S  Lagre i bibliotek", "Ctrl+S  Save to library");
            Add("Ctrl+Shift+S  Lagre prosjekt som fil", "Ctrl+Shift+S  Save project as a file");
            Add("Ctrl+E  Eksporter bilde/PDF", "Ctrl+E  Export image/PDF");
            Add("Ctrl+Z / Ctrl+Y  Angre / gjenta", "Ctrl+Z / Ctrl+Y  Undo / redo");
            Add("Delete  Slett valgt markering", "Delete  Delete selected annotation");
            Add("Escape  Opphev valg / avbryt skjermfangst", "Escape  Clear selection / cancel capture");
            Add("Velg / flytt: dra markeringer. Dobbeltklikk tekst for å redigere.", "Select / move: drag annotations. Double-click text to edit it.");
            Add("Bilde > Utvid lerretet gir plass til forklaringer.", "Image > Extend canvas adds room for comments.");
            Add("Prosjekter lagres lokalt som .klipp med redigerbare objekter.", "Projects are saved locally as .klipp with editable objects.");
            Add("Windows OCR bruker installerte gjenkjenningsspråk.", "Windows OCR uses installed recognition languages.");
            Add("Skjul data er et hjelpemiddel; kontroller resultatet.", "Automatic redaction is an aid; check its results.");
            Add("Video lagres som MJPEG AVI uten lyd.", "Video is saved as MJPEG AVI without audio.");
            Add("Dette er et selvstendig program. SNAGX, avansert rullefangst,", "This is a standalone application. SNAGX, advanced scrolling capture,");
            Add("KI-redigering og skyintegrasjoner inngår ikke. Se README.md.", "AI editing and cloud integrations are not included. See README.md.");
        }

        /// <summary>
        /// English uses the indexer, so a repeated Norwegian key keeps the last English value.
        /// Norwegian checks ContainsKey first, so a repeated English value keeps the first
        /// Norwegian phrase. For example, "Linje" is added before "Linjen", and both map to "Line",
        /// so under "nb" the text "Line" turns back into "Linje".
        /// </summary>
        private static void Add(string nb, string en)
        {
            English[nb] = en;
            if (!Norwegian.ContainsKey(en)) Norwegian[en] = nb;
        }

        /// <summary>
        /// A short alias for Translate, convenient when a literal is wrapped inline at the call
        /// site.
        /// </summary>
        public static string T(string text)
        {
            return Translate(text);
        }

        /// <summary>
        /// One routine serves both directions; the dictionary chosen from language sets the
        /// direction. Text that matches nothing comes back unchanged. That is also how text already
        /// in the target language survives: under "en", "Ready" is not a key of English, so it is
        /// returned as it is.
        /// </summary>
        public static string Translate(string text)
        {
            // Null and "" are returned as they are, so optional strings such as a property's
            // Description can be passed without a check.
            if (string.IsNullOrEmpty(text)) return text;
            // The normalized form is used for lookups only. When no rule matches, the original
            // text is returned with its "\r\n" intact.
            string normalized = text.Replace("\r\n", "\n");
            var dictionary = language == "en" ? English : Norwegian;
            string translated;
            if (dictionary.TryGetValue(normalized, out translated)) return translated;
            // Multi-line text that is not a key as a whole is translated line by line through
            // recursive calls and joined again with "\n". For example, "Klar\nLagre" under "en"
            // gives "Ready\nSave". Lines that match nothing stay as they are, and "\r\n" becomes
            // "\n" in the result.
            if (normalized.IndexOf('\n') >= 0)
            {
                return string.Join("\n",
                    normalized.Split('\n').Select(Translate).ToArray());
            }
            // Handles file-dialog filters, which have the form
            // "description|pattern|description|pattern". Parts at even indexes are descriptions
            // and are translated; parts at odd indexes are patterns and are kept. For example,
            // "Bilder|*.png|Alle filer|*.*" becomes "Images|*.png|All files|*.*". Because this
            // check runs after the line split, a filter on one line of a multi-line string is
            // still handled.
            if (normalized.IndexOf('|') >= 0)
            {
                return string.Join("|", normalized.Split('|')
                    .Select((part, index) => index % 2 == 0 ? Translate(part) : part).ToArray());
            }

            // The flag tells Dynamic which direction to use. Dynamic returns null when none of its
            // rules apply, and Translate then moves on to the next step.
            string dynamicText = Dynamic(normalized, language == "en");
            if (dynamicText != null) return dynamicText;
            // Handles text of the form "label: rest". Only the first ": " counts, and only when
            // the label is a dictionary key. The rest goes through Translate again. For example,
            // "Kunne ikke lagre prosjektet: Ugyldig filsti." becomes "Could not save the project:
            // Invalid file path.". Requiring prefix > 0 means a string that starts with ": " is
            // not split.
            int prefix = normalized.IndexOf(": ", StringComparison.Ordinal);
            if (prefix > 0 && dictionary.TryGetValue(normalized.Substring(0, prefix), out translated))
                return translated + ": " + Translate(normalized.Substring(prefix + 2));
            return text;
        }

        /// <summary>
        /// Messages that carry numbers, names or paths cannot be table entries, so they are matched
        /// by pattern here. Rules are tried in order and the first match wins, so a specific rule
        /// has to stay above a broader one that could also match. The two branches are separate
        /// lists, and a pattern in one direction need not have a counterpart in the other.
        /// </summary>
        private static string Dynamic(string value, bool en)
        {
            string result;
            if (en)
            {
                // Every regex rule is anchored at both ends, so it fires only on the complete
                // message. Captured parts are copied into the result as they are and are not
                // translated. For example, "Velg datapunkt (4)" becomes "Select review point (4)".
                result = Replace(value, "^Velg datapunkt \\((\\d+)\\)$", "Select review point ($1)");
                if (result != null) return result;
                result = Replace(value, "^Datapunkt (.*?) er opprettet\\. Dra bokser, nummer og linjepunkter\\. Alt\\+dra flytter hele punktet\\.$", "Review point $1 created. Drag boxes, badges and line points. Alt+drag moves the whole point.");
                if (result != null) return result;
                result = Replace(value, "^Datapunkt (.*?) er oppdatert\\.$", "Review point $1 updated.");
                if (result != null) return result;
                result = Replace(value, "^Datapunkt (.*?): dra delene eller dobbeltklikk for å redigere\\.$", "Review point $1: drag its parts or double-click to edit.");
                if (result != null) return result;
                // The space before "%" is part of the pattern. For example, "Visning 150 % · Dra
                // og slipp bilder, eller lim inn med Ctrl+V" becomes "View 150 % · Drag and drop
                // images, or paste with Ctrl+V".
                result = Replace(value, "^Visning (.*?) % · Dra og slipp bilder, eller lim inn med Ctrl\\+V$", "View $1 % · Drag and drop images, or paste with Ctrl+V");
                if (result != null) return result;
                result = Replace(value, "^(\\d+) mulige opplysninger er skjult\\. Kontroller bildet og del PNG/PDF; \\.klipp beholder originalen\\.$", "$1 potential details hidden. Check the image and share PNG/PDF; .klipp retains the original.");
                if (result != null) return result;
                result = Replace(value, "^Størrelsen må være mellom (.*?) og 30000 px\\.$", "The size must be between $1 and 30000 px.");
                if (result != null) return result;
                // The lazy capture combined with the anchored tail takes everything before " · N
                // bilder gjenstår" as $1 and leaves it untranslated. For example, "Intervall 3 · 5
                // bilder gjenstår" becomes "Intervall 3 · 5 captures remaining".
                result = Replace(value, "^(.*?) · (\\d+) bilder gjenstår$", "$1 · $2 captures remaining");
                if (result != null) return result;
                // Rewrites a filter description such as "X-prosjekt (*.klipp)" into "X project
                // (*.klipp)". The escaped parentheses and asterisk match literally.
                result = Replace(value, "^(.*?)-prosjekt \\(\\*\\.klipp\\)$", "$1 project (*.klipp)");
                if (result != null) return result;
                result = Replace(value, "^Prosjektet er lagret i biblioteket og (.*)$", "Project saved in the library and $1");
                if (result != null) return result;
                // Prefix rules replace only the leading words and keep the rest verbatim, whether
                // it is a file name, a number or a title. For example, "Åpnet bilde.png" becomes
                // "Opened bilde.png". Exact table lookups run earlier, so a bare phrase such as
                // "Trinn" never reaches these rules; only forms with something after the space do.
                result = Prefix(value, "Rediger datapunkt ", "Edit review point ");
                if (result != null) return result;
                result = Prefix(value, "Åpnet ", "Opened ");
                if (result != null) return result;
                result = Prefix(value, "Eksportert til ", "Exported to ");
                if (result != null) return result;
                result = Prefix(value, "Innlimt bilde ", "Pasted image ");
                if (result != null) return result;
                // For example, "Skjermbilde 12" becomes "Capture 12". The match is ordinal and
                // anchored at the start, so "Nytt skjermbilde …" is not caught by this rule.
                result = Prefix(value, "Skjermbilde ", "Capture ");
                if (result != null) return result;
                result = Prefix(value, "Intervall ", "Interval ");
                if (result != null) return result;
                result = Prefix(value, "Trinn ", "Step ");
                if (result != null) return result;
                result = Prefix(value, "Opptak ", "Recording ");
                if (result != null) return result;
                result = Prefix(value, "Farge ", "Color ");
                if (result != null) return result;
                // The key has no trailing space, so whatever follows the colon, including a
                // leading space, is kept. For example, "Videoen er lagret: a.avi" becomes "Video
                // saved: a.avi".
                result = Prefix(value, "Videoen er lagret:", "Video saved:");
                if (result != null) return result;
                result = Prefix(value, "Windows kunne ikke lese teksten. ", "Windows could not read the text. ");
                if (result != null) return result;
                result = Prefix(value, "Bibliotek · ", "Library · ");
                if (result != null) return result;
                result = Prefix(value, "Hjelp · ", "Help · ");
                if (result != null) return result;
                // Suffix rules replace only the tail and keep the head. For example, "Rapport ·
                // skjermopptak" becomes "Rapport · screen recording", with "Rapport" left as it
                // was.
                result = Suffix(value, " · skjermopptak", " · screen recording");
                if (result != null) return result;
                result = Suffix(value, " · intervallfangst", " · interval capture");
                if (result != null) return result;
                result = Suffix(value, " – velg utsnitt", " – select a region");
                if (result != null) return result;
                result = Suffix(value, "  ·  AVI uten lyd", "  ·  AVI without audio");
                if (result != null) return result;
                // The table already holds these markers as whole strings. This rule covers the
                // case where a marker follows a title: "Uten navn  ·  lagret" becomes "Uten navn
                // ·  saved", and the title part is not translated.
                result = Suffix(value, "  ·  ulagrede endringer", "  ·  unsaved changes");
                if (result != null) return result;
                result = Suffix(value, "  ·  lagret", "  ·  saved");
                if (result != null) return result;
            }
            else
            {
                // The English-to-Norwegian list. Anchoring, rule order and the untranslated
                // copying of captured parts work the same way as in the list above.
                result = Replace(value, "^Select review point \\((\\d+)\\)$", "Velg datapunkt ($1)");
                if (result != null) return result;
                result = Replace(value, "^Review point (.*?) updated\\.$", "Datapunkt $1 er oppdatert.");
                if (result != null) return result;
                result = Replace(value, "^Review point (.*?): drag its parts or double-click to edit\\.$", "Datapunkt $1: dra delene eller dobbeltklikk for å redigere.");
                if (result != null) return result;
                result = Replace(value, "^View (.*?) % · Drag and drop images, or paste with Ctrl\\+V$", "Visning $1 % · Dra og slipp bilder, eller lim inn med Ctrl+V");
                if (result != null) return result;
                result = Replace(value, "^(.*?) · (\\d+) captures remaining$", "$1 · $2 bilder gjenstår");
                if (result != null) return result;
                result = Replace(value, "^(.*?) project \\(\\*\\.klipp\\)$", "$1-prosjekt (*.klipp)");
                if (result != null) return result;
                result = Prefix(value, "Edit review point ", "Rediger datapunkt ");
                if (result != null) return result;
                result = Prefix(value, "Opened ", "Åpnet ");
                if (result != null) return result;
                result = Prefix(value, "Exported to ", "Eksportert til ");
                if (result != null) return result;
                result = Prefix(value, "Pasted image ", "Innlimt bilde ");
                if (result != null) return result;
                // Turns, for example, "Capture 3" into "Skjermbilde 3". Exact phrases that begin
                // with "Capture ", such as "Capture failed", are found in the table first and
                // never reach this rule.
                result = Prefix(value, "Capture ", "Skjermbilde ");
                if (result != null) return result;
                result = Prefix(value, "Interval ", "Intervall ");
                if (result != null) return result;
                result = Prefix(value, "Step ", "Trinn ");
                if (result != null) return result;
                result = Prefix(value, "Recording ", "Opptak ");
                if (result != null) return result;
                result = Prefix(value, "Color ", "Farge ");
                if (result != null) return result;
                result = Prefix(value, "Library · ", "Bibliotek · ");
                if (result != null) return result;
                result = Prefix(value, "Help · ", "Hjelp · ");
                if (result != null) return result;
                // Runs before Translate's generic ": " split. Because of that, the text after
                // "License: " is kept verbatim here instead of being passed through Translate.
                result = Prefix(value, "License: ", "Lisens: ");
                if (result != null) return result;
                result = Prefix(value, "Settings · ", "Innstillinger · ");
                if (result != null) return result;
                result = Prefix(value, "License and activation · ", "Lisens og aktivering · ");
                if (result != null) return result;
                result = Suffix(value, " · screen recording", " · skjermopptak");
                if (result != null) return result;
                result = Suffix(value, " · interval capture", " · intervallfangst");
                if (result != null) return result;
                result = Suffix(value, " – select a region", " – velg utsnitt");
                if (result != null) return result;
                result = Suffix(value, "  ·  AVI without audio", "  ·  AVI uten lyd");
                if (result != null) return result;
                result = Suffix(value, "  ·  unsaved changes", "  ·  ulagrede endringer");
                if (result != null) return result;
                result = Suffix(value, "  ·  saved", "  ·  lagret");
                if (result != null) return result;
            }

            // A fallback shared by both directions. When " px   ·   " (3 + 7 = 10 characters)
            // occurs after at least one other character, everything up to and including the
            // separator is kept and the remainder is translated. For example, "1920 × 1080 px   ·
            // Klar" under "en" becomes "1920 × 1080 px   ·   Ready". Otherwise the method returns
            // null and Translate goes on to its ": " rule.
            int pixels = value.IndexOf(" px   ·   ", StringComparison.Ordinal);
            if (pixels > 0)
                return value.Substring(0, pixels + 10) + Translate(value.Substring(pixels + 10));
            return null;
        }

        /// <summary>
        /// Returns null when the pattern does not match, which lets the chain in Dynamic try the
        /// next rule. Because the patterns are anchored, Regex.Replace rewrites the whole string in
        /// one substitution.
        /// </summary>
        private static string Replace(string value, string pattern, string replacement)
        {
            return Regex.IsMatch(value, pattern) ? Regex.Replace(value, pattern, replacement) : null;
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive. For example, Prefix("Trinn 2", "Trinn ",
        /// "Step ") gives "Step 2", and null means the prefix was not found.
        /// </summary>
        private static string Prefix(string value, string from, string to)
        {
            return value.StartsWith(from, StringComparison.Ordinal) ? to + value.Substring(from.Length) : null;
        }

        /// <summary>
        /// Keeps the head and swaps the tail. For example, "A · intervallfangst" with " ·
        /// intervallfangst" becomes "A · interval capture". Null means the suffix was not found.
        /// </summary>
        private static string Suffix(string value, string from, string to)
        {
            return value.EndsWith(from, StringComparison.Ordinal)
                ? value.Substring(0, value.Length - from.Length) + to : null;
        }

        /// <summary>
        /// Marks a control so that ApplyText and the TextChanged handler leave its text alone.
        /// GetOrCreateValue creates the state on demand, so this works before or after Attach, and
        /// a later AttachControl still stores the original text and hooks events. Only this control
        /// is marked; ApplyControl still walks into its children and translates them.
        /// </summary>
        public static void Ignore(Control control)
        {
            if (control != null) Controls.GetOrCreateValue(control).Ignored = true;
        }

        /// <summary>
        /// The entry point for each form. AttachControl runs before Apply so that every control's
        /// untranslated text is stored before Apply replaces it with a translation. Calling this
        /// twice is harmless, because the Attached flag makes each control's handlers be hooked
        /// only once.
        /// </summary>
        public static void Attach(Form form)
        {
            if (form == null) return;
            // Duplicates are checked only against live references. Dead entries stay in the list
            // until ApplyAll prunes them.
            if (!Forms.Any(reference => reference.IsAlive && ReferenceEquals(reference.Target, form)))
                Forms.Add(new WeakReference(form));
            AttachControl(form);
            Apply(form);
        }

        /// <summary>
        /// Translates one form's whole control tree now. A call from another thread posts itself
        /// with BeginInvoke and returns without waiting. If the form has no window handle,
        /// BeginInvoke throws InvalidOperationException, which is swallowed, and the form is then
        /// not translated by this call.
        /// </summary>
        public static void Apply(Form form)
        {
            if (form == null || form.IsDisposed) return;
            if (form.InvokeRequired)
            {
                try { form.BeginInvoke(new Action(() => Apply(form))); }
                catch (InvalidOperationException) { }
                return;
            }
            // The previous value is restored instead of false, so a nested call made during
            // another pass leaves the outer guard on when it returns.
            bool previous = applying;
            applying = true;
            try { ApplyControl(form); }
            finally { applying = previous; }
        }

        /// <summary>
        /// Called from the Language setter. It re-translates every live registered form from the
        /// stored original texts.
        /// </summary>
        public static void ApplyAll()
        {
            // The loop runs backwards so that RemoveAt does not shift entries that have not been
            // visited yet.
            for (int index = Forms.Count - 1; index >= 0; index--)
            {
                var form = Forms[index].Target as Form;
                if (form == null || form.IsDisposed) Forms.RemoveAt(index);
                else Apply(form);
            }
        }

        /// <summary>
        /// On the first visit this creates the control's state and hooks its handlers; later visits
        /// only recurse into the children. That makes repeated calls from ApplyControl cheap and
        /// free of duplicate handlers.
        /// </summary>
        private static void AttachControl(Control control)
        {
            var state = Controls.GetOrCreateValue(control);
            if (!state.Attached)
            {
                state.Attached = true;
                // Original is the source from which every later translation is made. Because each
                // pass starts from it, switching en, nb, en always begins from the authored text
                // and never translates an earlier translation.
                state.Original = control.Text;
                state.Last = control.Text;
                // Runs when code outside this class changes Text. Writes made by the class itself
                // are filtered out by the applying check at the top of the handler.
                control.TextChanged += delegate
                {
                    if (applying || state.Ignored) return;
                    // A combo box's Text follows its selection, so a change there re-translates
                    // the item list instead of adopting the text as a new source.
                    ComboBox combo = control as ComboBox;
                    if (combo != null)
                    {
                        bool previousCombo = applying;
                        applying = true;
                        try { ApplyCombo(combo, state); }
                        finally { applying = previousCombo; }
                        return;
                    }
                    // Editable controls keep the user's text as typed, and their Original is not
                    // updated.
                    if (SkipText(control)) return;
                    // Text assigned by the application becomes the new source and is translated at
                    // once. For example, setting a label to "Klar" under "en" shows "Ready".
                    state.Original = control.Text;
                    bool previous = applying;
                    applying = true;
                    try { ApplyText(control, state); }
                    finally { applying = previous; }
                };
                // Controls added after Attach get their handlers and translation as soon as they
                // arrive. ControlAdded fires only on the container it is hooked on, so deeper
                // descendants of the new child are reached through the recursion in AttachControl
                // and ApplyControl.
                control.ControlAdded += delegate(object sender, ControlEventArgs args)
                {
                    AttachControl(args.Control);
                    bool previous = applying;
                    applying = true;
                    try { ApplyControl(args.Control); }
                    finally { applying = previous; }
                };
                ComboBox comboBox = control as ComboBox;
                if (comboBox != null)
                {
                    // Re-translates the items just before the list opens, which catches items that
                    // changed since the last pass.
                    comboBox.DropDown += delegate
                    {
                        bool previous = applying;
                        applying = true;
                        try { ApplyCombo(comboBox, state); }
                        finally { applying = previous; }
                    };
                    // Mono raises no TextChanged when a drop-down list's selection changes, so
                    // items the application puts in later are translated on that change too.
                    comboBox.SelectedIndexChanged += delegate
                    {
                        // Skipped while this class is writing, so its own item updates do not
                        // start another pass; an ignored combo box is left alone.
                        if (applying || state.Ignored) return;
                        applying = true;
                        try { ApplyCombo(comboBox, state); }
                        finally { applying = false; }
                    };
                }
                // Property-grid labels come from type descriptors rather than from Text, so each
                // new selection needs the wrapping provider for the selected object's type.
                PropertyGrid grid = control as PropertyGrid;
                if (grid != null)
                    grid.SelectedObjectsChanged += delegate { ApplyPropertyGrid(grid); };
            }
            // The grid's internal child controls are not walked. Its labels are handled through
            // descriptors, and its editors hold the values the user enters.
            if (control is PropertyGrid) return;
            foreach (Control child in control.Controls) AttachControl(child);
        }

        /// <summary>
        /// These controls show user data, or text that follows a selection, so translating their
        /// Text would overwrite input. ComboBox, DataGridView and PropertyGrid each get their own
        /// handling in ApplyControl.
        /// </summary>
        private static bool SkipText(Control control)
        {
            return control is TextBoxBase || control is UpDownBase || control is ComboBox ||
                   control is PropertyGrid || control is DataGridView;
        }

        /// <summary>
        /// Writes the translation of the stored original text into the control. It runs under the
        /// applying guard, so the TextChanged this may raise is ignored.
        /// </summary>
        private static void ApplyText(Control control, TextState state)
        {
            if (state.Ignored) return;
            // No original is stored for AccessibleName, so it is translated in place from its
            // current value. The round trip relies on the two dictionaries being inverses: "Lagre"
            // becomes "Save" under "en", and under "nb" the Norwegian map turns "Save" back into
            // "Lagre". This runs before the SkipText check, so text boxes get their accessible
            // name translated too.
            if (!string.IsNullOrEmpty(control.AccessibleName))
                control.AccessibleName = Translate(control.AccessibleName);
            if (SkipText(control)) return;
            // The translation always comes from Original, never from the Text currently shown.
            string translated = Translate(state.Original);
            // Text is assigned only when it differs, which avoids a needless TextChanged and
            // repaint.
            if (control.Text != translated) control.Text = translated;
            state.Last = translated;
        }

        /// <summary>
        /// A full pass over one control and its descendants. It calls AttachControl first, so a
        /// control reached for the first time still has its original text stored before that text
        /// is replaced.
        /// </summary>
        private static void ApplyControl(Control control)
        {
            AttachControl(control);
            var state = Controls.GetOrCreateValue(control);
            ApplyText(control, state);
            ComboBox combo = control as ComboBox;
            if (combo != null && !state.Ignored) ApplyCombo(combo, state);
            DataGridView grid = control as DataGridView;
            if (grid != null)
            {
                // Column headers are translated in place, without a stored original, and rely on
                // the reverse map in the same way as AccessibleName. The return stops the walk, so
                // the grid's child controls are not visited.
                foreach (DataGridViewColumn column in grid.Columns)
                    column.HeaderText = Translate(column.HeaderText);
                return;
            }
            PropertyGrid properties = control as PropertyGrid;
            if (properties != null)
            {
                ApplyPropertyGrid(properties);
                return;
            }
            ToolStrip tools = control as ToolStrip;
            // Tool strip items are not in Controls, so they are translated separately. The child
            // loop below still runs for the strip afterwards.
            if (tools != null)
                foreach (ToolStripItem item in tools.Items) ApplyMenuItem(item);
            foreach (Control child in control.Controls) ApplyControl(child);
        }

        /// <summary>
        /// Keeps per-index source text for the items of a fixed-list combo box and writes their
        /// translations back into Items.
        /// </summary>
        private static void ApplyCombo(ComboBox combo, TextState state)
        {
            // Only combo boxes whose items are filled directly are handled. An editable combo box
            // holds user input, and a bound list takes its items from the DataSource and cannot be
            // replaced through Items.
            if (combo.DropDownStyle != ComboBoxStyle.DropDownList || combo.DataSource != null) return;
            for (int index = 0; index < combo.Items.Count; index++)
            {
                // Items that are not strings are left untouched and keep no state.
                string item = combo.Items[index] as string;
                if (item == null) continue;
                string displayed;
                // An item is taken as new source text when nothing has been written at its index
                // yet, or when it differs from what this class last wrote there, which means the
                // application replaced it. For example, "Til høyre" under "en" gives Items[0] =
                // "Til høyre" and shows "To the right". After a switch to "nb", the shown item
                // equals DisplayedItems[0], so the source stays "Til høyre"; that phrase is not a
                // key of Norwegian, so it comes back unchanged and is shown again.
                if (!state.DisplayedItems.TryGetValue(index, out displayed) || item != displayed)
                    state.Items[index] = item;
                string translated = Translate(state.Items[index]);
                state.DisplayedItems[index] = translated;
                // Each item is assigned only when its text would change.
                if (item != translated) combo.Items[index] = translated;
            }
        }

        /// <summary>
        /// Translates a context menu's items and returns the same menu, so the call can wrap a menu
        /// inline. ApplyAll reaches only items under registered forms' control trees, so a menu
        /// outside them is translated again only when this method is called again.
        /// </summary>
        public static ContextMenuStrip Menu(ContextMenuStrip menu)
        {
            if (menu == null) return null;
            bool previous = applying;
            applying = true;
            try
            {
                foreach (ToolStripItem item in menu.Items) ApplyMenuItem(item);
            }
            finally { applying = previous; }
            return menu;
        }

        /// <summary>
        /// Works like AttachControl for tool strip items: the original text is stored on the first
        /// visit, later text set by the application becomes the new source, and drop-down children
        /// are handled recursively.
        /// </summary>
        private static void ApplyMenuItem(ToolStripItem item)
        {
            var state = MenuItems.GetOrCreateValue(item);
            if (!state.Attached)
            {
                state.Attached = true;
                state.Original = item.Text;
                item.TextChanged += delegate
                {
                    // Menu items have no Ignored check; every change made outside this class is
                    // translated.
                    if (applying) return;
                    state.Original = item.Text;
                    bool previous = applying;
                    applying = true;
                    try { item.Text = Translate(state.Original); }
                    finally { applying = previous; }
                };
            }
            // The text is written unconditionally. Callers hold the applying flag, so the handler
            // above ignores this write.
            item.Text = Translate(state.Original);
            ToolStripDropDownItem parent = item as ToolStripDropDownItem;
            if (parent != null)
                foreach (ToolStripItem child in parent.DropDownItems) ApplyMenuItem(child);
        }

        /// <summary>
        /// Localizes the labels of the grid's single selected object by wrapping its type's
        /// descriptor provider, then redraws the grid.
        /// </summary>
        private static void ApplyPropertyGrid(PropertyGrid grid)
        {
            // Mono's PropertyGrid.Refresh sets SelectedObjects again, which raises
            // SelectedObjectsChanged and would come back here without end.
            if (grid.SelectedObject == null || refreshingGrid) return;
            Type type = grid.SelectedObject.GetType();
            // A provider is added only once for each type. It stays registered for the rest of the
            // process and affects every TypeDescriptor query for that type, not only this grid.
            if (PropertyTypes.Add(type))
            {
                TypeDescriptionProvider parent = TypeDescriptor.GetProvider(type);
                TypeDescriptor.AddProvider(new LocalizedProvider(parent), type);
            }
            // Clears the cached descriptors for the type, so the next query builds
            // LocalizedProperty wrappers that read the current language.
            TypeDescriptor.Refresh(type);
            refreshingGrid = true;
            try { grid.Refresh(); }
            finally { refreshingGrid = false; }
        }

        /// <summary>
        /// The per-object translation state, shared by a control's or item's event handlers through
        /// closures.
        /// </summary>
        private sealed class TextState
        {
            /// <summary>
            /// Untranslated source text: the authored text, or the text the application last
            /// assigned.
            /// </summary>
            public string Original;
            public string Last;
            /// <summary>
            /// Set on the first attach so that handlers are hooked only once.
            /// </summary>
            public bool Attached;
            public bool Ignored;
            /// <summary>
            /// Source text of each combo-box item, keyed by index.
            /// </summary>
            public readonly Dictionary<int, string> Items = new Dictionary<int, string>();
            /// <summary>
            /// The text this class last wrote at each index, used to tell its own writes from the
            /// application's replacements.
            /// </summary>
            public readonly Dictionary<int, string> DisplayedItems = new Dictionary<int, string>();
        }

        /// <summary>
        /// Chains to the provider that was registered before it, so values and other descriptor
        /// behaviour still come from that provider and only the property list is wrapped.
        /// </summary>
        private sealed class LocalizedProvider : TypeDescriptionProvider
        {
            public LocalizedProvider(TypeDescriptionProvider parent) : base(parent) { }
            public override System.ComponentModel.ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object instance)
            {
                return new LocalizedDescriptor(base.GetTypeDescriptor(objectType, instance));
            }
        }

        /// <summary>
        /// Wraps both GetProperties overloads, so a caller using attribute filters also sees
        /// translated labels.
        /// </summary>
        private sealed class LocalizedDescriptor : CustomTypeDescriptor
        {
            public LocalizedDescriptor(System.ComponentModel.ICustomTypeDescriptor parent) : base(parent) { }
            public override PropertyDescriptorCollection GetProperties()
            {
                return Wrap(base.GetProperties());
            }
            public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
            {
                return Wrap(base.GetProperties(attributes));
            }
            private static PropertyDescriptorCollection Wrap(PropertyDescriptorCollection properties)
            {
                // Each property is wrapped in a LocalizedProperty, and the resulting collection is
                // marked read-only.
                return new PropertyDescriptorCollection(properties.Cast<PropertyDescriptor>()
                    .Select(property => (PropertyDescriptor)new LocalizedProperty(property))
                    .ToArray(), true);
            }
        }

        /// <summary>
        /// A pass-through descriptor that translates only the text shown for a property.
        /// </summary>
        private sealed class LocalizedProperty : PropertyDescriptor
        {
            private readonly PropertyDescriptor inner;
            /// <summary>
            /// The base constructor copies the name and attributes from the wrapped descriptor;
            /// inner is kept for value access.
            /// </summary>
            public LocalizedProperty(PropertyDescriptor descriptor) : base(descriptor) { inner = descriptor; }
            /// <summary>
            /// The label is translated on every read, so a language switch followed by a refresh is
            /// enough. A null or empty description passes through unchanged.
            /// </summary>
            public override string DisplayName { get { return Translate(inner.DisplayName); } }
            public override string Category { get { return Translate(inner.Category); } }
            public override string Description { get { return Translate(inner.Description); } }
            public override Type ComponentType { get { return inner.ComponentType; } }
            public override bool IsReadOnly { get { return inner.IsReadOnly; } }
            public override Type PropertyType { get { return inner.PropertyType; } }
            public override bool CanResetValue(object component) { return inner.CanResetValue(component); }
            /// <summary>
            /// Reading, setting and resetting values are forwarded unchanged; only the labels are
            /// localized.
            /// </summary>
            public override object GetValue(object component) { return inner.GetValue(component); }
            public override void ResetValue(object component) { inner.ResetValue(component); }
            public override void SetValue(object component, object value) { inner.SetValue(component, value); }
            public override bool ShouldSerializeValue(object component) { return inner.ShouldSerializeValue(component); }
        }
    }
}
