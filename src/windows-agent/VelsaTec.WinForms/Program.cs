/*
 * Runs a Windows print agent whose form either pairs the machine with a remote server or, once a
 * secret loads from the per-user DPAPI store, repeatedly runs an AgentWorker with the printer
 * catalog, Spooler, journal and log. Whether that secret loads is the shared switch that decides
 * between pairing and the job loop and what the status label shows. The Spooler draws customer-v2
 * receipts from a CustomerReceiptLayout measured on the target printer and pages them by hand, and
 * sends every other job through a fixed-font single-page path. The secret, log and journal files
 * share one folder under local application data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Forms;
using System.Net.Http;
using System.Text.Json;
using System.Drawing.Printing;
using VelsaTec.Core;
using System.Security.Cryptography;
using System.IO;
using Microsoft.Win32;
namespace VelsaTec;
internal static class Program
{
 /// <summary>
 /// Passing --tray, as the Run entry written by Startup does, opens the form minimized, and the
 /// Resize handler hides a minimized window.
 /// </summary>
 [STAThread] static void Main(string[] args){ApplicationConfiguration.Initialize();Application.Run(new MainForm{WindowState=args.Contains("--tray")?FormWindowState.Minimized:FormWindowState.Normal}); }
}
/// <summary>
/// Keeps one string in device.bin, encrypted with DPAPI in CurrentUser scope and no extra entropy,
/// so only the same Windows user can decrypt it.
/// </summary>
internal sealed class DpapiStore : ISecretStore
{ readonly string path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BravoTor Print","device.bin");
 public void Save(string v){Directory.CreateDirectory(Path.GetDirectoryName(path)!);File.WriteAllBytes(path,ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(v),null,DataProtectionScope.CurrentUser));}
 /// <summary>
 /// Any failure, such as a missing file or data this user cannot unprotect, yields null, which the
 /// form treats as unpaired.
 /// </summary>
 public string? Load(){try{return System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path),null,DataProtectionScope.CurrentUser));}catch{return null;}}
 public void Clear(){if(File.Exists(path))File.Delete(path);} }
/// <summary>
/// Each installed printer name is used as both identifier and display name, and the third
/// PrinterInfo argument is always true.
/// </summary>
internal sealed class WindowsPrinters : IPrinterCatalog
{ public IReadOnlyList<PrinterInfo> List()=>PrinterSettings.InstalledPrinters.Cast<string>().Select(x=>new PrinterInfo(x,x,true)).ToList(); }
internal sealed class Spooler : ISpooler
{
 /// <summary>
 /// Works synchronously and returns a completed task; jobs whose first command lacks layout
 /// customer-v2, including empty command lists, go to Legacy.
 /// </summary>
 public Task PrintAsync(PrintJob job,CancellationToken ct)
 {
   if(job.Document.Commands.FirstOrDefault()?.Layout != "customer-v2") return Legacy(job,ct);
   // Copies are clamped to 1..10, so 0 prints one and 25 prints ten; each copy builds its own
   // document and layout.
   for(int copy=0;copy<Math.Clamp(job.Copies,1,10);copy++)
   {
    ct.ThrowIfCancellationRequested();
    using System.Drawing.Printing.PrintDocument doc=new(); doc.PrinterSettings.PrinterName=job.Printer;
    // An unknown printer name fails here before anything is spooled.
    if(!doc.PrinterSettings.IsValid) throw new InvalidOperationException("PRINTER_UNAVAILABLE");
    const float mm=CustomerReceiptLayout.Mm; PageSettings settings=doc.DefaultPageSettings;
    settings.Margins=new Margins(0,0,0,0);
    settings.Landscape=false;
    // A provisional height of 1100 lets margins and printable area be read before the real height
    // is known.
    settings.PaperSize=new PaperSize("BravoTor customer",(int)Math.Round(job.Width*mm),1100);
    using Graphics measurement=doc.PrinterSettings.CreateMeasurementGraphics(); measurement.PageUnit=GraphicsUnit.Display;
    // The left edge is 2 mm or the hard margin, whichever is larger.
    float left=Math.Max(2*mm,settings.HardMarginX);
    // Example: an 80 mm job gives 80-2-2 = 76 mm unless the printable area is narrower.
    float pageWidth=Math.Min(job.Width*mm-left-2*mm,settings.PrintableArea.Width);
    if(pageWidth<30*mm) throw new InvalidOperationException("PRINTABLE_WIDTH_TOO_SMALL");
    // Drawing clones this format, so measured and drawn widths agree, trailing spaces included.
    using var measurementFormat=(StringFormat)StringFormat.GenericTypographic.Clone(); measurementFormat.FormatFlags|=StringFormatFlags.MeasureTrailingSpaces;
    // Text is measured with the printer's own measurement graphics so wrapping matches the device.
    ReceiptLayout layout=CustomerReceiptLayout.Build(job.Document,pageWidth,(value,points,bold)=>{using Font f=new("Arial",points,bold?FontStyle.Bold:FontStyle.Regular);return measurement.MeasureString(value,f,10000,measurementFormat).Width;});
    // The real height is the layout height rounded up and capped at 10000; longer receipts
    // continue on further pages.
    settings.PaperSize=new PaperSize("BravoTor customer",(int)Math.Round(job.Width*mm),(int)Math.Ceiling(Math.Min(10000,layout.Height)));
    // Both persist across PrintPage calls: index is the next line to draw, offset the layout Y
    // shown at the page top.
    int index=0; float offset=0;
    // The transform makes coordinates relative to the physical page edge; the clip leaves 20 mm at
    // the bottom or stops at the printable area, whichever is higher.
    doc.PrintPage+=(_,e)=>{ ct.ThrowIfCancellationRequested(); Graphics g=e.Graphics; g.PageUnit=GraphicsUnit.Display; g.TranslateTransform(-e.PageSettings.HardMarginX,-e.PageSettings.HardMarginY); float clip=Math.Min(e.PageBounds.Height-20*mm,e.PageSettings.PrintableArea.Bottom);
      // A line crossing the clip starts the next page with a 10 mm gap above it: a line at Y sets
      // offset to Y minus 10 mm.
      while(index<layout.Lines.Count)
      { var l=layout.Lines[index]; float y=l.Y-offset; if(y+l.Height>clip)
        { offset=l.Y-10*mm; e.HasMorePages=true; return; }
        // Separators are solid bars of the line's size with no text.
        if(l.Align=="separator")
        {
         g.FillRectangle(Brushes.Black,left,y,l.Width,l.Height);
         index++;
         continue;
        }
        using Font f=new("Arial",l.Points,l.Bold?FontStyle.Bold:FontStyle.Regular);
        using StringFormat sf=(StringFormat)measurementFormat.Clone(); sf.Alignment=l.Align=="center"?StringAlignment.Center:l.Align=="right"?StringAlignment.Far:StringAlignment.Near;
        // Alignment applies inside the line's own rectangle starting at left plus X.
        g.DrawString(l.Text,f,Brushes.Black,new RectangleF(left+l.X,y,l.Width,l.Height),sf); index++;
      } e.HasMorePages=false; };
    doc.Print();
   }
   return Task.CompletedTask;
 }
 /// <summary>
 /// Fallback: every command is drawn in one PrintPage call in Consolas, 13 pt for large and 9 pt
 /// otherwise, each line advancing by font height plus 3.
 /// </summary>
 static Task Legacy(PrintJob j,CancellationToken ct){for(int i=0;i<Math.Clamp(j.Copies,1,10);i++){using System.Drawing.Printing.PrintDocument d=new();d.PrinterSettings.PrinterName=j.Printer;
// Separators become 30 dashes on 58 mm paper and 42 on any other width; null text prints empty.
d.PrintPage+=(_,e)=>{float y=5;foreach(var c in j.Document.Commands){using Font f=new("Consolas",c.Size=="large"?13:9,c.Bold?System.Drawing.FontStyle.Bold:System.Drawing.FontStyle.Regular);e.Graphics.DrawString(c.Type=="separator"?new string('-',j.Width==58?30:42):c.Text??"",f,Brushes.Black,5,y);y+=f.Height+3;}};d.Print();}return Task.CompletedTask;} }
/// <summary>
/// Appends one line per event to agent.log: UTC ISO 8601 time, level, code, then job and printer,
/// each written as - when absent.
/// </summary>
internal sealed class Log:ISafeLog
{ readonly string p=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BravoTor Print","agent.log");
 void W(string l,string c,string? j,string? pr){Directory.CreateDirectory(Path.GetDirectoryName(p)!);File.AppendAllText(p,$"{DateTimeOffset.UtcNow:o} {l} {c} job={j??"-"} printer={pr??"-"}\n");}
 public void Info(string c,string? j=null,string? p=null)=>W("INFO",c,j,p);
 public void Error(string c,string? j=null,string? p=null)=>W("ERROR",c,j,p); }
internal sealed class MainForm:Form
{ bool pairingActive;
 readonly AgentApi api; readonly Label state=new(){AutoSize=true,Font=new("Segoe UI",13,FontStyle.Bold)};
 readonly Label info=new(){AutoSize=true};
 readonly Button pair=new(){Text="GENERAR NUEVO CÓDIGO",AutoSize=true};
 readonly Button openWeb=new(){Text="ABRIR BRAVOTOR (OPCIONAL)",AutoSize=true};
 readonly Button refresh=new(){Text="ACTUALIZAR IMPRESORAS",AutoSize=true};
 readonly Button test=new(){Text="IMPRIMIR PRUEBA",AutoSize=true};
 readonly CheckBox startup=new(){Text="INICIAR CON WINDOWS",AutoSize=true};
 readonly ListBox list=new(){Width=430,Height=150};
 readonly NotifyIcon tray=new(){Text="BravoTor Print",Visible=true,Icon=SystemIcons.Application};
 readonly DpapiStore secrets=new(); readonly WindowsPrinters printers=new();
 readonly CancellationTokenSource stop=new();
 public MainForm()
 {
   Text="BravoTor Print"; Width=520;Height=470;
   var p=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,Padding=new Padding(24),WrapContents=false};
   foreach(Control c in new Control[]{new Label{Text="BRAVOTOR PRINT",AutoSize=true,Font=new("Segoe UI",20,FontStyle.Bold)},state,new Label{Text="Equipo: "+Environment.MachineName+"\nVersión: 0.1.4\nServidor: bravotor.example",AutoSize=true},pair,openWeb,refresh,test,startup,info,list})p.Controls.Add(c);
   Controls.Add(p);
   // BRAVOTOR_SERVER overrides the default address; each request is bounded at 40 s.
   api=new(new HttpClient{BaseAddress=new Uri(Environment.GetEnvironmentVariable("BRAVOTOR_SERVER")??"https://bravotor.example/"),Timeout=TimeSpan.FromSeconds(40)},secrets);
   pair.Click+=async(_,_)=>await Pair();
   openWeb.Click+=(_,_)=>System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://bravotor.example/impresoras-por-area"){UseShellExecute=true});
   refresh.Click+=(_,_)=>Printers();
   test.Click+=async(_,_)=>await Test();
   startup.CheckedChanged+=(_,_)=>Startup();
   tray.DoubleClick+=(_,_)=>{Show();WindowState=FormWindowState.Normal;};
   Resize+=(_,_)=>{if(WindowState==FormWindowState.Minimized)Hide();};
   // Only a user close is turned into hiding; other close reasons let the form close.
   FormClosing+=(_,e)=>{if(e.CloseReason==CloseReason.UserClosing){e.Cancel=true;Hide();}};
   // Both tasks are discarded, so their errors are handled inside them.
   Printers();State();if(secrets.Load()!=null)_=Loop();else _=Pair();
}
 /// <summary>
 /// Without an override the label follows whether the secret loads, and the pair button shows only
 /// while unpaired.
 /// </summary>
 void State(string? x=null){state.Text=x??(secrets.Load()==null?"NO VINCULADO":"CONECTADO ✓");
   pair.Visible=secrets.Load()==null;}
 void Printers(){list.Items.Clear();foreach(var p in printers.List())list.Items.Add(p.Name);info.Text=$"Impresoras detectadas: {list.Items.Count}";}
 async Task Pair(){
 if(pairingActive)return;
 pairingActive=true;pair.Enabled=false;
 try{
 State("SOLICITANDO VINCULACIÓN...");
 var s=await api.BeginPairingAsync(Environment.MachineName,stop.Token);
 string pid=s.GetProperty("pairingId").GetString()!;
 info.Text=
 "VINCULAR ESTE EQUIPO\n\n"
 +"En BravoTor abre:\n"
 +"Configuración → Impresoras por área → BravoTor Print → Vincular equipo.\n\n"
 +"Código: "+s.GetProperty("userCode").GetString()
 +"\n\nEl código caduca en 10 minutos.";
 // Polls every 5 s up to 120 times, about 10 minutes, stopping early once a secret loads.
 for(int i=0;i<120 && secrets.Load()==null;i++)
 {
   await Task.Delay(5000);
   var q=await api.PollPairingAsync(pid,stop.Token);
   string st=q.GetProperty("status").GetString()!;
   if(st=="approved"){State();
    Printers();info.Text="Empresa: "+q.GetProperty("empresa").GetString()+"\nSucursal: "+q.GetProperty("sucursal").GetString();_=Loop();return;}
   // These statuses end pairing; any other keeps polling.
   if(st=="expired" || st=="consumed" || st=="invalid")
   {
    State();
    info.Text="El código caducó. Pulsa GENERAR NUEVO CÓDIGO.";
    return;
   }
 }
 State();
 info.Text="El código caducó. Pulsa GENERAR NUEVO CÓDIGO.";
 }catch
 {
  // Any exception, such as a failed request or missing JSON property, ends here.
  State();
  info.Text="No fue posible vincular. Intenta nuevamente.";
 }
 finally
 {
   pairingActive=false;
   // The button stays disabled once a secret loads.
   if(secrets.Load()==null)pair.Enabled=true;
 }
}
 /// <summary>
 /// Success resets the wait to 3 s; other failures wait 3, 6, 12, 24, 48, then 60 s;
 /// UnauthorizedAccessException ends the loop and re-enables pairing.
 /// </summary>
 async Task Loop(){var w=new AgentWorker(api,printers,new Spooler(),new JobJournal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BravoTor Print","journal.json")),new Log());int wait=3;while(secrets.Load()!=null){try{await w.RunOnceAsync(stop.Token);wait=3;State();}catch(UnauthorizedAccessException){State("ACCESO REVOCADO / NO VINCULADO");pair.Enabled=true;break;}catch{State("SIN CONEXIÓN");await Task.Delay(wait*1000);wait=Math.Min(60,wait*2);}}}
 async Task Test(){
   // The test job, with id -1, 80 mm and one copy, has no customer-v2 layout, so it takes the
   // Legacy path.
   if(list.SelectedItem==null){MessageBox.Show("Selecciona una impresora.");return;}var j=new PrintJob(-1,list.SelectedItem.ToString()!,80,1,new(1,new(3){new("text","BRAVOTOR",null,true,"large",null,null,null,0f),new("text","PRUEBA DE IMPRESIÓN",null,false,null,null,null,null,0f),new("text",DateTime.Now.ToString("g"),null,false,null,null,null,null,0f)}),null);try{await new Spooler().PrintAsync(j,stop.Token);MessageBox.Show("Impresión enviada a Windows.");}catch{MessageBox.Show("Windows no pudo imprimir.");}}
 /// <summary>
 /// Writes or removes a per-user Run entry launching the executable with --tray; a missing entry is
 /// ignored on removal.
 /// </summary>
 void Startup(){using var k=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
  if(startup.Checked)k.SetValue("BravoTor Print","\""+Application.ExecutablePath+"\" --tray");
  else k.DeleteValue("BravoTor Print",false);}
}
