/*
 * Reads, converts and writes image files, choosing the format by sniffing file headers. Read
 * returns a frozen bitmap with its orientation corrected, and sends WebP input through dwebp.
 * Encode writes PNG or JPG with WPF encoders, and WebP by way of a PNG handed to WebPTools.
 * PrepareResult writes a GUID-named staging file beside the target, and CommitResult moves it to
 * the final name; temporaries are deleted on failure.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Brivizo;

public static class ImageFiles
{
    /// <summary>
    /// Decodes only the first frame; OnLoad caching reads every pixel before the stream is
    /// disposed.
    /// </summary>
    static BitmapSource ReadBitmap(string file)
    {
        using var stream=File.OpenRead(file);
        var decoder=BitmapDecoder.Create(stream,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad);
        BitmapSource bitmap=decoder.Frames[0];
        // Stays 1, meaning no transform, when the query is absent or the metadata throws
        // NotSupportedException.
        var orientation=1;
        try{
            if(bitmap is BitmapFrame frame && frame.Metadata is BitmapMetadata metadata && metadata.ContainsQuery("/app1/ifd/{ushort=274}"))
                orientation=Convert.ToInt32(metadata.GetQuery("/app1/ifd/{ushort=274}"));
        }catch(NotSupportedException){}
        var group=new TransformGroup();
        // Mirroring is added before rotation; value 6 rotates 90 degrees, so a frame stored at
        // 4000x3000 comes back 3000x4000.
        switch(orientation)
        {
        case 2:group.Children.Add(new ScaleTransform(-1,1));break;
        case 3:group.Children.Add(new RotateTransform(180));break;
        case 4:group.Children.Add(new ScaleTransform(1,-1));break;
        case 5:group.Children.Add(new ScaleTransform(-1,1));group.Children.Add(new RotateTransform(270));break;
        case 6:group.Children.Add(new RotateTransform(90));break;
        case 7:group.Children.Add(new ScaleTransform(-1,1));group.Children.Add(new RotateTransform(90));break;
        case 8:group.Children.Add(new RotateTransform(270));break;
        }
        // Freezing lets the bitmap cross threads, for example back from LocalEngine.STA.
        if(group.Children.Count>0)bitmap=new TransformedBitmap(bitmap,group);
        bitmap.Freeze();
        return bitmap;
    }

    public static string ResultFormat(string path)
    {
        using var stream=File.OpenRead(path);
        // Reads up to 12 bytes and checks for WebP first, then png, then jpg; a file too short for
        // a check fails that check, and no match throws.
        Span<byte> header=stackalloc byte[12];
        var count=stream.Read(header);
        if(count>=12&&System.Text.Encoding.ASCII.GetString(header[..4])=="RIFF"&&System.Text.Encoding.ASCII.GetString(header[8..12])=="WEBP")return "webp";
        if(count>=8&&header[..8].SequenceEqual<byte>([0x89,0x50,0x4E,0x47,0x0D,0x0A,0x1A,0x0A]))return "png";
        if(count>=3&&header[0]==0xFF&&header[1]==0xD8&&header[2]==0xFF)return "jpg";
        throw new InvalidDataException("结果图片格式不支持");
    }

    public static BitmapSource Read(string file)
    {
        if(ResultFormat(file)!="webp")return ReadBitmap(file);
        // The temporary PNG is deleted in the finally even if decoding throws.
        var png=Path.Combine(Path.GetTempPath(),Guid.NewGuid()+".png");
        try{WebPTools.Run("dwebp",["-quiet",file,"-o",png]);return ReadBitmap(png);}
        finally{if(File.Exists(png))File.Delete(png);}
    }

    public static string Unique(string proposed)
    {
        // Each candidate is built from proposed, so suffixes don't stack: if a.png and a (1).png
        // exist, this returns a (2).png.
        var candidate=proposed;var index=1;
        while(File.Exists(candidate))
        {
            candidate=Path.Combine(Path.GetDirectoryName(proposed)!,Path.GetFileNameWithoutExtension(proposed)+$" ({index})"+Path.GetExtension(proposed));
            index++;
        }
        return candidate;
    }

    public static void Encode(BitmapSource image,string destination,string format,int quality,bool dpi300=false)
    {
        // Read before image may be replaced by the render below, so the source DPI survives unless
        // dpi300 is set.
        var dpiX=dpi300?300.0:image.DpiX;
        var dpiY=dpi300?300.0:image.DpiY;
        if(format=="webp")
        {
            if(image.PixelWidth>16383||image.PixelHeight>16383)throw new InvalidDataException("WebP 最大支持 16383 像素，请选择 PNG 或 JPG");
            // Writes a lossless PNG, converts it with WebPTools, then moves the result in; the
            // move throws if destination exists.
            var png=Path.Combine(Path.GetDirectoryName(destination)!,Guid.NewGuid()+".png");
            var webp=Path.Combine(Path.GetDirectoryName(destination)!,Guid.NewGuid()+".webp");
            try{
                Encode(image,png,"png",100,dpi300);
                WebPTools.Encode(png,webp,quality,dpiX,dpiY);
                File.Move(webp,destination);
            }finally{
                if(File.Exists(png))File.Delete(png);
                if(File.Exists(webp))File.Delete(webp);
            }
            return;
        }
        BitmapEncoder encoder;
        if(format=="jpg")
        {
            // Drawing onto opaque white makes transparent areas white in the JPEG.
            var visual=new DrawingVisual();
            using(var drawing=visual.RenderOpen())
            {
                drawing.DrawRectangle(Brushes.White,null,new Rect(0,0,image.PixelWidth,image.PixelHeight));
                drawing.DrawImage(image,new Rect(0,0,image.PixelWidth,image.PixelHeight));
            }
            var render=new RenderTargetBitmap(image.PixelWidth,image.PixelHeight,96,96,PixelFormats.Pbgra32);
            render.Render(visual);image=render;
            encoder=new JpegBitmapEncoder{QualityLevel=Math.Clamp(quality,1,100)};
        }else if(format=="png")encoder=new PngBitmapEncoder();
        else throw new NotSupportedException("输出格式无效");
        // Recreating the bitmap stamps dpiX and dpiY for the encoder; the stride rounds bits up to
        // bytes (width 1000 at 32 bits gives 4000), and checked throws on overflow.
        var stride=checked((image.PixelWidth*image.Format.BitsPerPixel+7)/8);
        var pixels=new byte[checked(stride*image.PixelHeight)];
        image.CopyPixels(pixels,stride,0);
        image=BitmapSource.Create(image.PixelWidth,image.PixelHeight,dpiX,dpiY,image.Format,image.Palette,pixels,stride);
        image.Freeze();
        encoder.Frames.Add(BitmapFrame.Create(image));
        // Destination appears only after a complete save; CreateNew and the move throw rather than
        // replace files.
        var temporary=Path.Combine(Path.GetDirectoryName(destination)!,Guid.NewGuid()+".tmp");
        try
        {
            using(var stream=new FileStream(temporary,FileMode.CreateNew))encoder.Save(stream);
            File.Move(temporary,destination);
        }finally{if(File.Exists(temporary))File.Delete(temporary);}
    }

    public static string Save(string source,string proposed,OutputSettings output,FileCollisionPolicy collision=FileCollisionPolicy.KeepBoth)
    {
        var staging=PrepareResult(source,proposed,output);
        try{return CommitResult(staging,proposed,collision);}
        finally{if(File.Exists(staging))File.Delete(staging);}
    }

    public static string PrepareResult(string source,string proposed,OutputSettings output)
    {
        // Resolving original by sniffing puts the final extension on the staging name; a failed
        // write deletes the partial file.
        output.Validate();
        var format=output.Format=="original"?ResultFormat(source):output.Format;
        var staging=Path.Combine(Path.GetDirectoryName(proposed)!,Guid.NewGuid()+"."+format);
        try{WriteResult(source,staging,output,format);return staging;}
        catch{if(File.Exists(staging))File.Delete(staging);throw;}
    }

    public static string CommitResult(string staging,string proposed,FileCollisionPolicy collision)
    {
        // KeepBoth picks a free numbered name, Overwrite replaces, and any other policy throws if
        // the name is taken.
        var destination=Path.ChangeExtension(proposed,Path.GetExtension(staging));
        if(collision==FileCollisionPolicy.KeepBoth)destination=Unique(destination);
        File.Move(staging,destination,collision==FileCollisionPolicy.Overwrite);
        return destination;
    }

    static string WriteResult(string source,string destination,OutputSettings output,string format)
    {
        // Original format without dpi300 is a byte copy, with no decoding.
        if(output.Format=="original"&&!output.Dpi300)
        {
            File.Copy(source,destination,false);
            return destination;
        }
        // Density is rewritten without re-encoding pixels: WebPTools for WebP and OriginalDensity
        // for other originals.
        if(output.Format=="original"&&format=="webp")
        {
            var staging=Path.Combine(Path.GetDirectoryName(destination)!,Guid.NewGuid()+".webp");
            try{WebPTools.SetDensity(300,300,source,staging);File.Move(staging,destination);}
            finally{if(File.Exists(staging))File.Delete(staging);}
            return destination;
        }
        if(output.Format=="original")
        {
            var staging=Path.Combine(Path.GetDirectoryName(destination)!,Guid.NewGuid()+".tmp");
            try{File.WriteAllBytes(staging,OriginalDensity.With300Dpi(File.ReadAllBytes(source),format));File.Move(staging,destination);}
            finally{if(File.Exists(staging))File.Delete(staging);}
            return destination;
        }
        Encode(ImageFiles.Read(source),destination,format,output.Quality,output.Dpi300);
        return destination;
    }

    /// <summary>
    /// Has no staging step: it encodes straight to a free name at the source DPI.
    /// </summary>
    public static string Save(string source,string proposed,string format,int quality)
    {
        var destination=Unique(Path.ChangeExtension(proposed,format));
        Encode(ImageFiles.Read(source),destination,format,quality);
        return destination;
    }
}
