/*
 * Builds the app's modal prompts and small windows in WinForms. The text and number prompts return
 * the entered values on OK and null otherwise. The library window loads saved .klipp projects into
 * thumbnail cards and filters them by search text. The recorder window drives a ScreenRecorder
 * until a single Finish call. ReviewPointData holds one review marker's text and geometry. Each
 * form suspends layout, adds its controls, calls Theme.ScaleForm and resumes layout before it is
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
namespace Renremex
{
internal static class TextDialog
{
    /// <summary>
    /// Returns the edited text when OK is pressed, or null on cancel or close. The text is read
    /// right after ShowDialog, while the form still exists inside the using block.
    /// </summary>
    public static string Ask(IWin32Window owner, string title, string value)
    {
        string result=null;
        using(Form f=new Form{Text=title,Width=460,Height=265,FormBorderStyle=FormBorderStyle.FixedDialog,StartPosition=FormStartPosition.CenterParent,MaximizeBox=false,MinimizeBox=false,Font=Theme.Font(10),BackColor=Color.White}){
            f.SuspendLayout();
            TextBox input=new TextBox{Multiline=true,Text=value,Location=new Point(20,20),Size=new Size(403,125),ScrollBars=ScrollBars.Vertical};
            var ok=Theme.Button("Bruk",100,delegate{f.DialogResult=DialogResult.OK;},true);ok.Location=new Point(323,164);
            var cancel=Theme.Button("Avbryt",100,delegate{f.DialogResult=DialogResult.Cancel;});cancel.Location=new Point(213,164);
            f.Controls.AddRange(new Control[]{input,ok,cancel});f.AcceptButton=ok;f.CancelButton=cancel;
            // Focus and selection are set on Shown, once the window is visible, so typing replaces
            // the whole initial value.
            f.Shown+=delegate{input.Focus();input.SelectAll();};
            Theme.ScaleForm(f);
            f.ResumeLayout(true);
            if(f.ShowDialog(owner)==DialogResult.OK)result=input.Text;
        }
        return result;
    }
}
internal static class NumberDialog
{
    /// <summary>
    /// The values array needs at least labels.Length entries. Each start value is clamped into
    /// [min, max]: with min 1, max 100 and value 250 the box starts at 100. The form grows 64 px
    /// per row, so two labels give a height of 273. Returns one int per label on OK, otherwise
    /// null.
    /// </summary>
    public static int[] Ask(IWin32Window owner,string title,string[] labels,int[] values,int min,int max)
    {
        using(Form f=new Form{Text=title,Width=430,Height=145+labels.Length*64,FormBorderStyle=FormBorderStyle.FixedDialog,StartPosition=FormStartPosition.CenterParent,MaximizeBox=false,MinimizeBox=false,Font=Theme.Font(10),BackColor=Color.White}){
            f.SuspendLayout();
            List<NumericUpDown> numbers=new List<NumericUpDown>();
            for(int i=0;i<labels.Length;i++){
                var label=Theme.Label(labels[i],10,Theme.Ink); label.Location=new Point(22,18+i*64);
                var n=new NumericUpDown{Location=new Point(23,42+i*64),Width=365,Minimum=min,Maximum=max,Value=Math.Max(min,Math.Min(max,values[i])),ThousandsSeparator=true};
                numbers.Add(n); f.Controls.Add(label); f.Controls.Add(n);
            }
            // Buttons sit below the last row at 31 + n*64, which is y=159 for two rows.
            var ok=Theme.Button("Bruk",100,delegate{f.DialogResult=DialogResult.OK;},true);ok.Location=new Point(287,31+labels.Length*64);
            var cancel=Theme.Button("Avbryt",100,delegate{f.DialogResult=DialogResult.Cancel;});cancel.Location=new Point(177,31+labels.Length*64);
            f.Controls.Add(ok);f.Controls.Add(cancel);f.AcceptButton=ok;f.CancelButton=cancel;
            Theme.ScaleForm(f);
            f.ResumeLayout(true);
            return f.ShowDialog(owner)==DialogResult.OK? numbers.Select(b=>(int)b.Value).ToArray():null;
        }
    }
}
/// <summary>
/// Shows saved projects as cards. Clicking a card sets SelectedPath and DialogResult OK, which
/// closes the form when it is shown modally.
/// </summary>
internal sealed class LibraryForm : Form
{
    public string SelectedPath;
    FlowLayoutPanel list=new FlowLayoutPanel();TextBox search=new TextBox();
    /// <summary>
    /// Each tuple holds path, title, tags, thumbnail and local write time. The thumbnails belong to
    /// the form: they are disposed only on FormClosed, not when Filter rebuilds the cards that
    /// display them.
    /// </summary>
    readonly List<Tuple<string,string,string,Bitmap,DateTime>> items=new List<Tuple<string,string,string,Bitmap,DateTime>>();
    /// <summary>
    /// This is the DPI ratio against 96. It is measured only at the end of the constructor, so it
    /// is still 1 during the constructor's own Filter call and takes effect only for cards built
    /// later while searching.
    /// </summary>
    float uiScale=1f;
    public LibraryForm()
    {
        this.SuspendLayout();
        Text="Bibliotek · WELROFEN-Snipp";Size=new Size(1000,740);StartPosition=FormStartPosition.CenterParent;BackColor=Theme.Pale;Font=Theme.Font(10);MinimumSize=new Size(740,520);
        Panel top=new Panel{Dock=DockStyle.Top,Height=92,BackColor=Color.White};
        var title=Theme.Label("Ditt bibliotek",20,Theme.Ink);title.Location=new Point(24,14);top.Controls.Add(title);
        search.SetBounds(27,55,520,28);search.TextChanged+=delegate{Filter();};top.Controls.Add(search);
        var hint=Theme.Label("Søk etter tittel eller emneord",9,Theme.Muted);hint.Location=new Point(565,60);top.Controls.Add(hint);
        list.Dock=DockStyle.Fill;list.AutoScroll=true;list.Padding=new Padding(18);Controls.Add(list);Controls.Add(top);
        // Only the 150 most recently written project files are loaded, newest first.
        if(Directory.Exists(ProjectStore.LibraryDirectory))
            foreach(string file in Directory.GetFiles(ProjectStore.LibraryDirectory,"*.klipp").OrderByDescending(File.GetLastWriteTimeUtc).Take(150))
            {
                // A file that fails to load or render is left out of the list.
                try{using(SnipDocument doc=ProjectStore.Load(file))using(Bitmap full=doc.Render()){
                    Bitmap thumb=new Bitmap(264,160);using(Graphics g=Graphics.FromImage(thumb)){g.Clear(Color.White);g.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        // The scale fits the image inside 264x160 and centers it. For 1920x1080, r
                        // = min(0.1375, 0.148) = 0.1375, giving 264x148 drawn at y=6.
                        float r=Math.Min(264f/full.Width,160f/full.Height);int w=(int)(full.Width*r),h=(int)(full.Height*r);g.DrawImage(full,new Rectangle((264-w)/2,(160-h)/2,w,h));}
                    items.Add(Tuple.Create(file,doc.Title,doc.Tags,thumb,File.GetLastWriteTime(file)));
                }}catch{}
            }
        Filter();
        FormClosed+=delegate{foreach(var item in items)item.Item4.Dispose();};
        Theme.ScaleForm(this);
        this.ResumeLayout(true);
        using(Graphics scaleProbe=this.CreateGraphics())uiScale=scaleProbe.DpiX/96f;
    }
    void Filter()
    {
        list.SuspendLayout();
        // The old cards are disposed before Clear, because Clear only detaches them and would
        // leave their window handles alive.
        foreach(Control c in list.Controls.Cast<Control>().ToArray())c.Dispose();
        list.Controls.Clear();
        string q=search.Text.Trim();
        // Matching is a case-insensitive substring search over the title, a space and the tags. An
        // empty query matches every item, since IndexOf of an empty string returns 0.
        foreach(var item in items.Where(i=>(i.Item2+" "+i.Item3).IndexOf(q,StringComparison.CurrentCultureIgnoreCase)>=0))
        {
            Panel panel=new Panel{Size=new Size(286,264),BackColor=Color.White,Margin=new Padding(8),Cursor=Cursors.Hand};
            PictureBox pic=new PictureBox{Image=item.Item4,SizeMode=PictureBoxSizeMode.Zoom,Location=new Point(11,10),Size=new Size(264,160)};
            var name=Theme.Label(item.Item2,10,Theme.Ink);name.AutoSize=false;name.SetBounds(14,181,258,24);
            var tags=Theme.Label(item.Item3,9,Theme.Muted);tags.AutoSize=false;tags.SetBounds(14,210,258,20);
            var date=Theme.Label(item.Item5.ToString("dd.MM.yyyy HH:mm"),8,Theme.Muted);date.Location=new Point(14,239);
            panel.Controls.AddRange(new Control[]{pic,name,tags,date});
            // Each card's handler captures its own path.
            string path=item.Item1;EventHandler open=delegate{SelectedPath=path;DialogResult=DialogResult.OK;};
            // Child controls receive their own clicks, so the handler is attached to them as well
            // as to the panel.
            panel.Click+=open;foreach(Control child in panel.Controls)child.Click+=open;
            if(uiScale!=1f)panel.Scale(new SizeF(uiScale,uiScale));
            list.Controls.Add(panel);
        }
        // When nothing matches, a hint label takes the place of the cards.
        if(list.Controls.Count==0){var none=Theme.Label("Ingen bilder funnet. Lagre et prosjekt for å legge det i biblioteket.",12,Theme.Muted);none.Margin=new Padding(20);list.Controls.Add(none);}
        list.ResumeLayout();
    }
}
/// <summary>
/// Begin picks a file and region, starts recording and then polls until the recording ends. Finish
/// can be reached from the stop button, from closing the window, from the timer or from an error,
/// and it runs only once.
/// </summary>
internal sealed class RecorderForm:Form
{
    /// <summary>
    /// finished guards Finish. started becomes true only after recorder.Start returns.
    /// startedLicensed records the license state at the start of recording.
    /// </summary>
    MainForm main;ScreenRecorder recorder;System.Windows.Forms.Timer tick;Label time;Button pause,stop;string file;bool finished,started,startedLicensed;
    public RecorderForm(MainForm owner)
    {
        this.SuspendLayout();
        main=owner;Text="WELROFEN-Snipp · skjermopptak";Size=new Size(460,150);FormBorderStyle=FormBorderStyle.FixedToolWindow;StartPosition=FormStartPosition.CenterScreen;TopMost=true;BackColor=Theme.Navy;Font=Theme.Font(10);
        time=Theme.Label("●  00:00  ·  AVI uten lyd",14,Color.White);time.Location=new Point(18,15);Controls.Add(time);
        // Toggles pause and resume, and the button caption follows the recorder's state.
        pause=Theme.Button("Pause",110,delegate{if(recorder==null)return;if(recorder.IsPaused){recorder.Resume();pause.Text="Pause";}else{recorder.Pause();pause.Text="Fortsett";}});pause.Location=new Point(18,53);
        stop=Theme.Button("Stopp og lagre",160,delegate{Finish();},true);stop.Location=new Point(140,53);
        Controls.Add(pause);Controls.Add(stop);
        FormClosing+=delegate(object s,FormClosingEventArgs e){if(!finished)Finish();};
        Theme.ScaleForm(this);
        this.ResumeLayout(true);
    }
    /// <summary>
    /// Returns early if the file or region prompt is cancelled. The main window is hidden for 400
    /// ms first so it is not captured. The finally block shows the main window again on every path.
    /// </summary>
    public async System.Threading.Tasks.Task Begin()
    {
        using(SaveFileDialog save=new SaveFileDialog{Title="Lagre skjermopptak (uten lyd)",Filter="MJPEG-video (*.avi)|*.avi",FileName="Opptak "+DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss")+".avi"})
        {
            if(UiDialogs.Show(save,main)!=DialogResult.OK)return;file=save.FileName;
        }
        DialogResult choice=UiMessage.Show(main,"Vil du velge et område?\n\nJa: marker opptaksområdet.\nNei: ta opp hele hovedskjermen.\n\nVideo lagres som AVI uten lyd. Maksimal bredde er 1600 px.","Skjermopptak",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Information);
        if(choice==DialogResult.Cancel)return;
        Rectangle region=Screen.PrimaryScreen.Bounds;
        try{
            main.Hide();await System.Threading.Tasks.Task.Delay(400);
            // A cancelled region selection returns null, which ends Begin without recording.
            if(choice==DialogResult.Yes){using(Bitmap selected=NativeCapture.SelectRegion(false, null)){if(selected==null){main.Show();return;}region=NativeCapture.LastSelectedBounds;}}
            startedLicensed=LicenseManager.IsLicensed;
            recorder=new ScreenRecorder();
            // Unlicensed recordings are capped at 10 seconds and have a watermark drawn on each
            // frame.
            if(!startedLicensed){recorder.MaxDurationSeconds=10;recorder.FrameOverlay=LicenseManager.DrawDemoWatermark;}
            // The control window is placed at the bottom-right of the primary working area with a
            // 24 px margin.
            recorder.Start(file,region,10);started=true;Show();Location=new Point(Screen.PrimaryScreen.WorkingArea.Right-Width-24,Screen.PrimaryScreen.WorkingArea.Bottom-Height-24);
            // Every 300 ms the timer finishes the recording if the license was lost since the
            // start. It also refreshes the elapsed label and finishes once the recorder stops on
            // its own, such as at the duration cap.
            tick=new System.Windows.Forms.Timer{Interval=300};tick.Tick+=delegate{if(recorder==null)return;
                if(startedLicensed && !LicenseManager.IsLicensed && !finished){Finish();return;}
                time.Text=(recorder.IsPaused?"Ⅱ  ":"●  ")+recorder.Elapsed.ToString("mm\\:ss")+"  ·  AVI uten lyd";if(!recorder.IsRecording&&!finished)Finish();};
            tick.Start();
            while(!finished&&Visible)await System.Threading.Tasks.Task.Delay(200);
        }catch(Exception ex){UiMessage.Show(main,ex.Message,"Opptaket feilet");Finish();}finally{main.Show();main.Activate();}
    }
    /// <summary>
    /// The recorder's error is read before Dispose. A result message is shown only if recording
    /// actually started.
    /// </summary>
    void Finish()
    {
        if(finished)return;finished=true;
        if(tick!=null){tick.Stop();tick.Dispose();}
        string error=null;if(recorder!=null){recorder.Stop();error=recorder.Error;recorder.Dispose();recorder=null;}
        Hide();main.Show();main.Activate();
        if(started){
            if(!string.IsNullOrEmpty(error))UiMessage.Show(main,error,"Opptaket ble avbrutt");
            else UiMessage.Show(main,"Videoen er lagret:\n"+file,"Opptak ferdig",MessageBoxButtons.OK,MessageBoxIcon.Information);
        }
    }
}
/// <summary>
/// Holds the text of one numbered review point, its box geometry and the positions of its two
/// badges. Width and height may be negative.
/// </summary>
public sealed class ReviewPointData
{
    public string Number {get;set;}
    public string Title {get;set;}
    public string Body {get;set;}
    public float BoxX {get;set;}
    public float BoxY {get;set;}
    public float BoxW {get;set;}
    public float BoxH {get;set;}
    public float TargetBadgeX {get;set;}
    public float TargetBadgeY {get;set;}
    public float CommentBadgeX {get;set;}
    public float CommentBadgeY {get;set;}
    public float BadgeSize {get;set;}

    public ReviewPointData()
    {
        // Defaults are point number 1, empty text, a 360x120 box and 40 px badges.
        Number="1";Title="";Body="";BoxW=360;BoxH=120;BadgeSize=40;
    }

    /// <summary>
    /// Bounds is derived from the box fields, so JavaScriptSerializer leaves it out. It normalizes
    /// negative sizes: BoxX=100 with BoxW=-40 gives X=60 and W=40.
    /// </summary>
    [System.Web.Script.Serialization.ScriptIgnore]
    public RectangleF Bounds
    {
        get
        {
            return new RectangleF(Math.Min(BoxX,BoxX+BoxW),Math.Min(BoxY,BoxY+BoxH),Math.Abs(BoxW),Math.Abs(BoxH));
        }
    }

    /// <summary>
    /// A shallow copy is enough here, because every field is a string or a float.
    /// </summary>
    public ReviewPointData Clone()
    {
        return (ReviewPointData)MemberwiseClone();
    }
}
}
