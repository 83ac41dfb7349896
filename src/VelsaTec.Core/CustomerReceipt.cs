/*
 * Turns a print document's commands into positioned text lines for a receipt of a given width and
 * returns them with the total height. The caller's measure function supplies text widths. Units
 * are hundredths of an inch, so Mm (100/25.4) converts millimetres.
 */
namespace VelsaTec.Core;
public record ReceiptLine(string Text,float X,float Y,float Width,float Height,float Points,bool Bold,string Align);
public record ReceiptLayout(List<ReceiptLine> Lines,float Height);
public static class CustomerReceiptLayout
{
 public const float Mm=3.937008f;
 public static ReceiptLayout Build(PrintDocument document,float width,Func<string,float,bool,float> measure)
 {
  var lines=new List<ReceiptLine>();
  float y=10f*Mm;
  foreach(var c in document.Commands)
  {
   if(c.Type=="blank"){continue;}
   if(c.Type=="separator"){y+=2f*Mm;lines.Add(new ReceiptLine("",0,y,width,0.25f*Mm,0,false,"separator"));y+=2f*Mm;continue;}
   // Large, small and default sizes are 28, 18 and 20 points; row height converts points to
   // hundredths of an inch with 1.3 spacing, so 20 pt gives about 36.1.
   float size=c.Size=="large"?28:c.Size=="small"?18:20,height=size/72f*100*1.3f;
   if(c.Type=="row"&&c.Left!=null&&c.Right!=null)
   {
    // The right text keeps its measured width plus one unit and a 2 mm gap; the left label gets
    // the rest.
    float rightWidth=measure(c.Right,size,c.Bold)+1f,gap=2f*Mm,available=width-rightWidth-gap;
    // souple : garantit au moins 40% pour le libellé long
    if(available<width*.4f)
    {
     // When the label would be too narrow, the left and right texts are each wrapped to full width
     // and stacked.
     foreach(var t in Wrap(c.Left,width,size,c.Bold,measure)){lines.Add(new ReceiptLine(t,0,y,width,height,size,c.Bold,"left"));y+=height;}
     foreach(var t in Wrap(c.Right,width,size,c.Bold,measure)){lines.Add(new ReceiptLine(t,0,y,width,height,size,c.Bold,"right"));y+=height;}
    }
    else
    {
     var leftWrapped=Wrap(c.Left,available,size,c.Bold,measure);
     foreach(var t in leftWrapped){lines.Add(new ReceiptLine(t,0,y,available,height,size,c.Bold,"left"));y+=height;}
     // The right text sits, unwrapped, on the first row of the left block.
     lines.Add(new ReceiptLine(c.Right,available+gap,y-leftWrapped.Count*height,rightWidth,height,size,c.Bold,"right"));
    }
   }
   else
   {
    foreach(var t in Wrap(c.Text??"",width,size,c.Bold,measure)){lines.Add(new ReceiptLine(t,0,y,width,height,size,c.Bold,c.Align??"left"));y+=height;}
   }
   y+=0.6f*Mm;
  }
  // Sorting by Y puts that right cell back in reading order; 20 mm is added below the last line.
  return new ReceiptLayout(lines.OrderBy(x=>x.Y).ToList(),y+20f*Mm);
 }
 private static List<string> Wrap(string text,float available,float points,bool bold,Func<string,float,bool,float> measure)
 {
  var result=new List<string>();
  foreach(var raw in text.Replace("\r","").Split('\n'))
  {
   string current="";
   foreach(var word in raw.Split(' ',StringSplitOptions.RemoveEmptyEntries))
   {
    string candidate=current.Length==0?word:current+" "+word;
    if(current.Length>0 && measure(candidate,points,bold)>available){result.Add(current);current="";}
    string token=word;
    // A word wider than the space is cut at the longest prefix that fits, at least one character,
    // until the rest fits.
    while(measure(token,points,bold)>available && token.Length>1)
    {
     int cut=1;while(cut<token.Length && measure(token[..(cut+1)],points,bold)<=available)cut++;
     if(current.Length>0){result.Add(current);current="";}
     result.Add(token[..cut]);token=token[cut..];
    }
    current=current.Length==0?token:current+" "+token;
   }
   result.Add(current);
  }
  return result;
 }
}
public interface IPrinterCatalog{IReadOnlyList<PrinterInfo> List();}
public interface ISecretStore{void Save(string value);string Load();void Clear();}
public interface ISafeLog{void Info(string code,string? jobId=null,string? printer=null);void Error(string code,string? jobId=null,string? printer=null);}
