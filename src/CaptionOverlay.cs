/*
 * Shows a caption as a click-through, always-on-top layered window that never takes focus. Present
 * stores the text, the size, colour and position sent with it, and a lifetime. RepaintCaption then
 * chooses between those values and the PC style, sizes and places the window with MeasureLayout,
 * and pushes a bitmap from RenderBitmap through UpdateLayeredWindow in RenderNative. A timer or
 * ConfigureStyle clears the caption when its lifetime ends. If the window cannot be hidden from
 * screen capture, the caption is moved outside the capture area.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace Syvara.PcRemote {
sealed class CaptionOverlay:Form{
/// <summary>
/// The phone fields keep what Present received; fontSize and ink hold the values actually rendered,
/// which RepaintCaption picks from these or from style.
/// </summary>
private readonly Timer timer;private string caption="";private Rectangle screenArea,captureArea;private int fontSize=32,phoneSize=32,phonePosition=82;private CaptionStyle style=CaptionStyle.Defaults();private Color ink=Color.White,phoneColor=Color.White;private DateTime expires;
[DllImport("user32.dll")]static extern bool SetWindowDisplayAffinity(IntPtr h,uint affinity);[DllImport("user32.dll")]static extern IntPtr GetDC(IntPtr hwnd);[DllImport("user32.dll")]static extern int ReleaseDC(IntPtr hwnd,IntPtr dc);[DllImport("gdi32.dll")]static extern IntPtr CreateCompatibleDC(IntPtr dc);[DllImport("gdi32.dll")]static extern bool DeleteDC(IntPtr dc);[DllImport("gdi32.dll")]static extern IntPtr SelectObject(IntPtr dc,IntPtr obj);[DllImport("gdi32.dll")]static extern bool DeleteObject(IntPtr obj);
[StructLayout(LayoutKind.Sequential,Pack=1)]struct Blend{public byte Operation,Flags,Alpha,Format;}
[DllImport("user32.dll",SetLastError=true)]static extern bool UpdateLayeredWindow(IntPtr hwnd,IntPtr dst,ref Point location,ref Size size,IntPtr src,ref Point origin,uint color,ref Blend blend,uint flags);
public bool CaptureExcluded{get;private set;}
/// <summary>
/// The timer's interval is the caption lifetime, so its first tick clears the caption.
/// </summary>
public CaptionOverlay(){FormBorderStyle=FormBorderStyle.None;ShowInTaskbar=false;TopMost=true;BackColor=Color.Black;Enabled=false;timer=new Timer();timer.Tick+=(object o,EventArgs e)=>Clear();}
protected override bool ShowWithoutActivation{get{return true;}}
/// <summary>
/// These are the standard Win32 styles no-activate, layered, tool window and transparent, which
/// keep the window out of focus, out of Alt+Tab and click-through.
/// </summary>
protected override CreateParams CreateParams{get{CreateParams p=base.CreateParams;p.ExStyle|=0x08000000|0x80000|0x80|0x20;return p;}}
/// <summary>
/// Affinity 0x11 is the Win32 exclude-from-capture setting, tried only on build 19041 or later; the
/// result decides whether RepaintCaption must avoid captureArea.
/// </summary>
protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);CaptureExcluded=Environment.OSVersion.Version.Build>=19041 && SetWindowDisplayAffinity(Handle,0x11);}
internal static Rectangle MeasureLayout(Graphics g,string text,ref int fontSize,Rectangle screen,int position){return MeasureLayout(g,text,ref fontSize,screen,position,CaptionStyle.Defaults());}
internal static Font CreateCaptionFont(CaptionStyle value,int size){try{return new Font(value.FontFamily,size,value.Bold?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Pixel);}catch{return new Font("Segoe UI",size,value.Bold?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Pixel);}}
/// <summary>
/// Text wraps at width minus 24, and height is the measured height plus 26, at least 60. On a
/// 1920x1080 screen at 80 percent, width is 1536. While the text is taller than 1064, the font
/// shrinks by 2 until it fits or reaches 12.
/// </summary>
internal static Rectangle MeasureLayout(Graphics g,string text,ref int fontSize,Rectangle screen,int position,CaptionStyle value){int width=Math.Max(80,(int)(screen.Width*value.WidthPercent/100.0));int height=60;while(true){using(Font font=CreateCaptionFont(value,fontSize))height=Math.Max(60,(int)Math.Ceiling(g.MeasureString(text,font,width-24).Height)+26);if(height<=screen.Height-16||fontSize<=12)break;fontSize-=2;}height=Math.Min(height,screen.Height-16);
// At position 82 with height 100, y is 885 minus 50, which is 835, then clamped to stay 8 pixels
// inside the screen.
int y=Math.Max(screen.Top+8,Math.Min(screen.Bottom-height-8,screen.Top+(int)(screen.Height*position/100.0)-height/2));int x=Math.Max(screen.Left+4,Math.Min(screen.Right-width-4,screen.Left+(int)(screen.Width*value.XPercent/100.0)-width/2));return new Rectangle(x,y,width,height);}
/// <summary>
/// A caption that has already expired is cleared rather than redrawn in the new style.
/// </summary>
public void ConfigureStyle(CaptionStyle value){style=value.Clone();style.Normalize();if(caption.Length==0)return;if(DateTime.UtcNow>=expires){Clear();return;}RepaintCaption();}
/// <summary>
/// Restarting the timer gives each new caption its own full lifetime.
/// </summary>
public bool Present(string text,int ttl,int size,Color color,Rectangle screen,int position,Rectangle area){caption=text;phoneSize=size;phoneColor=color;phonePosition=position;screenArea=screen;captureArea=area;expires=DateTime.UtcNow.AddMilliseconds(ttl);timer.Stop();timer.Interval=ttl;timer.Start();return RepaintCaption();}
private bool RepaintCaption(){if(!style.Enabled){Hide();return true;}
fontSize=style.PreferPcStyle?style.FontSize:phoneSize;ink=style.PreferPcStyle?style.TextColor:phoneColor;int position=style.PreferPcStyle?(int)Math.Round(style.YPercent):phonePosition;var screen=screenArea;
// Without capture exclusion, the caption goes 8 pixels above captureArea, or else below it; if
// neither fits, it is hidden and false is returned.
if(Handle==IntPtr.Zero){Clear();return false;}Rectangle place;using(var g=Graphics.FromHwnd(Handle))place=MeasureLayout(g,caption,ref fontSize,screen,position,style);int width=place.Width,height=place.Height;int top=place.Top;if(!CaptureExcluded){if(captureArea.Top-height-8>=screen.Top)top=captureArea.Top-height-8;else if(captureArea.Bottom+height+8<=screen.Bottom)top=captureArea.Bottom+8;else{Clear();return false;}}Bounds=new Rectangle(place.Left,top,width,height);
// The first render gives the window content before it becomes visible; the returned result comes
// from the render after Show.
if(!RenderNative()){Clear();return false;}if(!Visible)Show();return RenderNative();
}
public void Clear(){timer.Stop();caption="";Hide();}
/// <summary>
/// The premultiplied format matches the per-pixel alpha that UpdateLayeredWindow expects.
/// </summary>
internal Bitmap RenderBitmap(){var bitmap=new Bitmap(Math.Max(1,Width),Math.Max(1,Height),System.Drawing.Imaging.PixelFormat.Format32bppPArgb);using(var g=Graphics.FromImage(bitmap)){g.Clear(Color.Transparent);g.SmoothingMode=SmoothingMode.AntiAlias;if(caption.Length==0)return bitmap;if(style.BackgroundOpacity>0)using(var background=new SolidBrush(Color.FromArgb((int)Math.Round(style.BackgroundOpacity*255),5,12,16)))g.FillRectangle(background,new Rectangle(0,0,Width,Height));
// The text is drawn as a path, inset 8 pixels, so that the optional 5-pixel outline can be stroked
// beneath the opaque fill.
using(Font font=CreateCaptionFont(style,fontSize))using(StringFormat format=new StringFormat{Alignment=style.Alignment==ContentAlignment.MiddleLeft?StringAlignment.Near:style.Alignment==ContentAlignment.MiddleRight?StringAlignment.Far:StringAlignment.Center,LineAlignment=StringAlignment.Center})using(GraphicsPath path=new GraphicsPath()){var content=new RectangleF(8,8,ClientSize.Width-16,ClientSize.Height-16);path.AddString(caption,font.FontFamily,(int)font.Style,fontSize,content,format);if(style.Outline)using(Pen outline=new Pen(Color.FromArgb(12,15,24),5){LineJoin=LineJoin.Round})g.DrawPath(outline,path);using(SolidBrush brush=new SolidBrush(Color.FromArgb(255,ink)))g.FillPath(brush,path);}}
return bitmap;
}
/// <summary>
/// Flag 2 and format 1 request per-pixel alpha blending; the finally block restores the prior
/// bitmap before deleting it and frees the DCs.
/// </summary>
private bool RenderNative(){using(Bitmap bmp=RenderBitmap()){IntPtr screen=GetDC(IntPtr.Zero);IntPtr memory=CreateCompatibleDC(screen);IntPtr composed=IntPtr.Zero,prior=IntPtr.Zero;try{composed=bmp.GetHbitmap(Color.FromArgb(0));prior=SelectObject(memory,composed);Point source=Point.Empty;Point destination=Location;Size size=Size;Blend blend=new Blend{Operation=0,Flags=0,Alpha=255,Format=1};return UpdateLayeredWindow(Handle,screen,ref destination,ref size,memory,ref source,0,ref blend,2);}finally{if(prior!=IntPtr.Zero)SelectObject(memory,prior);if(composed!=IntPtr.Zero)DeleteObject(composed);if(memory!=IntPtr.Zero)DeleteDC(memory);if(screen!=IntPtr.Zero)ReleaseDC(IntPtr.Zero,screen);}}}
/// <summary>
/// Painting is left empty because the layered window's content comes only from RenderNative.
/// </summary>
protected override void OnPaint(PaintEventArgs e){}
protected override void Dispose(bool disposing){if(disposing)timer.Dispose();base.Dispose(disposing);}
}}
