/*
 * Runs the profile-photo flow in the main window. A chosen file is decoded and checked off the UI
 * thread. It is then framed in a modal crop editor where dragging, arrow keys and zoom all change
 * one shared AvatarCrop state. On save, that state becomes a 512 px WebP that is uploaded while an
 * arc-shaped ring shows progress. The flags avatarSelecting and avatarUploading keep selection,
 * upload and removal from overlapping, and the account tag is rechecked after each await so a
 * result is dropped if the account changed.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Markup;
using WiLauncher.Core;
using PribeTec.Core;
using SixLabors.ImageSharp.Processing;
using Cursors = System.Windows.Input.Cursors;
using UserControl = System.Windows.Controls.UserControl;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using System.Text.Json;
using Clipboard = System.Windows.Clipboard;
using Button = System.Windows.Controls.Button;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using IOPath = System.IO.Path;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.Windows.Shapes.Path;
using Size = System.Windows.Size;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using Media = System.Windows.Media;
using Rgba32 = SixLabors.ImageSharp.PixelFormats.Rgba32;
using ImagesImage = SixLabors.ImageSharp.Image;
using RgbaImage = SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>;
using ImagesWebp = SixLabors.ImageSharp.Formats.Webp.WebpEncoder;
using ImagesProcessing = SixLabors.ImageSharp.Processing;
using ImagesMetadata = SixLabors.ImageSharp.Metadata.Profiles;

namespace WiLauncher;

public partial class MainWindow : Window
{
    static RgbaImage DecodeAvatar(byte[] data)
    {
        // The size check runs before any parsing, so an oversized file is rejected without being
        // decoded.
        if(data.Length>AvatarLimit) throw new InvalidDataException("Plik jest za duży. Maksymalnie 5 MB.");
        try
        {
            // The format is detected from the file's content, not its extension. Data that no
            // decoder recognises gives null, which is reported like an unknown format.
            var type=ImagesImage.DetectFormat(data)?.DefaultMimeType??throw new SixLabors.ImageSharp.UnknownImageFormatException("");
            if(type is not ("image/png" or "image/jpeg" or "image/webp")) throw new InvalidDataException("Wybierz zdjęcie PNG, JPEG lub WebP.");
            var info=ImagesImage.Identify(data)??throw new SixLabors.ImageSharp.UnknownImageFormatException("");
            if(info.Width<128 || info.Height<128) throw new InvalidDataException("Zdjęcie musi mieć co najmniej 128 × 128 px.");
            // The cast to long keeps the pixel count from overflowing int; for example, 50000 ×
            // 50000 is 2.5 billion, which int cannot hold.
            if((long)info.Width*info.Height>100_000_000L) throw new InvalidDataException("Zdjęcie ma zbyt dużą rozdzielczość. Wybierz mniejszy plik.");
            // Metadata is kept here because AutoOrient below reads the EXIF orientation. Images
            // wider or taller than 2048 are scaled down after decoding to fit within 2048 × 2048,
            // which keeps the editor's memory bounded.
            var image=ImagesImage.Load<Rgba32>(data);
            if(info.Width>2048 || info.Height>2048) image.Mutate(context=>context.Resize(new ResizeOptions{Size=new(2048,2048),Mode=ImagesProcessing.ResizeMode.Max}));
            // Applies the EXIF rotation so the crop editor shows the photo upright.
            image.Mutate(context=>ImagesProcessing.AutoOrientExtensions.AutoOrient(context));
            return image;
        }
        catch(SixLabors.ImageSharp.UnknownImageFormatException){throw new InvalidDataException("Wybierz prawidłowe zdjęcie PNG, JPEG lub WebP.");}
        catch(SixLabors.ImageSharp.InvalidImageContentException){throw new InvalidDataException("Plik jest uszkodzony. Wybierz inne zdjęcie.");}
    }
    void SetAvatarError(AvatarVisual visual,string message)
    {
        // An empty message hides the error line and is not announced, so passing "" clears a
        // previous error.
        visual.Error.Text=message; visual.Error.Visibility=string.IsNullOrEmpty(message)?Visibility.Collapsed:Visibility.Visible;
        if(!string.IsNullOrEmpty(message)) Announce(visual.Error,message);
    }
    void ResetAvatarMotion()
    {
        // avatarVisuals holds weak references, so visuals that have been collected are skipped.
        // Passing null to BeginAnimation removes the running fade, and opacity then snaps to 1
        // only if the trigger is under the mouse.
        foreach(var weak in avatarVisuals) if(weak.TryGetTarget(out var visual) && visual.Overlay!=null)
        { visual.Overlay.BeginAnimation(OpacityProperty,null); visual.Overlay.Opacity=visual.Trigger?.IsMouseOver==true?1:0; }
    }
    async Task SelectAvatar(AvatarVisual owner,string path)
    {
        // Returns at once while a selection, upload or removal is running, so these never overlap.
        if(avatarSelecting || avatarUploading) return; avatarSelecting=true; SetAvatarError(owner,"");
        if(owner.Retry!=null) owner.Retry.Visibility=Visibility.Collapsed;
        // The tag is taken before the await so it can be compared with the account that is current
        // once decoding finishes.
        string accountTag=client.Account?.profile.tag??"";
        try
        {
            var image=await Task.Run(()=>ReadAvatar(path));
            // If there was no account, or the account or owner changed during decoding, the image
            // is disposed and dropped instead of being shown.
            if(accountTag.Length==0 || client.Account?.profile.tag!=accountTag || owner.Profile.tag!=accountTag) {image.Dispose(); return;}
            OpenAvatarCrop(owner,image);
        }
        catch(Exception ex) {SetAvatarError(owner,ex is InvalidDataException?ex.Message:"Nie można otworzyć zdjęcia. Wybierz inny plik.");}
        finally {avatarSelecting=false;}
    }
    void OpenAvatarCrop(AvatarVisual owner,RgbaImage source)
    {
        // Any earlier crop is disposed before its modal content is replaced.
        avatarCrop?.Dispose(); authError=null; ModalBody.Children.Clear();
        ModalBody.Children.Add(Text("Wykadruj zdjęcie",22,"Ink",FontWeights.Medium));
        var intro=Text("Przeciągnij zdjęcie lub użyj strzałek. Ustaw zbliżenie i wybierz kadr, który zobaczą znajomi.",12,"Ink2"); intro.Margin=new(0,9,0,19); ModalBody.Children.Add(intro);
        var picture=new Image{Source=AvatarBitmap(source),Stretch=Stretch.Fill,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,Tag="crop",RenderTransformOrigin=new(.5,.5),IsHitTestVisible=false};
        var viewport=new Grid{Width=280,Height=280,ClipToBounds=true,Background=Theme.Brush("Hover"),Focusable=true,FocusVisualStyle=(Style)FindResource("KeyboardFocusVisual"),Cursor=Cursors.SizeAll,HorizontalAlignment=HorizontalAlignment.Center};
        AutomationProperties.SetName(viewport,"Kadr avatara. Przesuwaj zdjęcie strzałkami; Shift przyspiesza przesuwanie.");
        viewport.Children.Add(picture);
        // Subtracting the 139-radius circle from the 280 square shades only the corners, so the
        // clear circle shows what the round avatar will contain.
        var overlay=new CombinedGeometry(GeometryCombineMode.Exclude,new RectangleGeometry(new(0,0,280,280)),new EllipseGeometry(new(140,140),139,139));
        viewport.Children.Add(new Path{Data=overlay,Fill=Theme.Brush("Overlay"),IsHitTestVisible=false});
        viewport.Children.Add(new Ellipse{Stroke=Theme.Brush("Surface"),StrokeThickness=1,Margin=new(1),IsHitTestVisible=false});
        ModalBody.Children.Add(viewport);
        var zoomLabel=Text("Zbliżenie · 1,0×",12,"Ink2"); zoomLabel.Margin=new(0,19,0,8); ModalBody.Children.Add(zoomLabel);
        var zoom=new Slider{Minimum=1,Maximum=3,Value=1,SmallChange=.05,LargeChange=.25,TickFrequency=.1,IsMoveToPointEnabled=true}; AutomationProperties.SetName(zoom,"Zbliżenie zdjęcia, od 1 do 3 razy"); ModalBody.Children.Add(zoom);
        var error=Text("",11,"Danger"); error.Margin=new(0,12,0,10); AutomationProperties.SetLiveSetting(error,AutomationLiveSetting.Polite); ModalBody.Children.Add(error);
        var save=new Button{Content="Zapisz avatar",Style=(Style)FindResource("PrimaryButton"),MinWidth=155};
        var cancel=new Button{Content="Anuluj",Margin=new(0,0,10,0)}; cancel.Click+=(_,_)=>CloseModal();
        var actions=Row(cancel,save); actions.HorizontalAlignment=HorizontalAlignment.Right; ModalBody.Children.Add(actions);
        avatarCrop=new AvatarCrop{Owner=owner,Source=source,Preview=picture,Viewport=viewport,Error=error,ZoomSlider=zoom,Save=save};
        AvatarCrop crop=avatarCrop;
        // Sets the preview to the source size times BaseScale before the first Clamp, so the
        // picture starts at zoom 1.
        picture.Width=source.Width*crop.BaseScale; picture.Height=source.Height*crop.BaseScale; Clamp();
        zoom.ValueChanged+=(_,_)=>Clamp();
        viewport.MouseLeftButtonDown+=(_,e)=>{var p=e.GetPosition(viewport);crop.Dragging=true;crop.DragX=p.X;crop.DragY=p.Y;viewport.CaptureMouse();};
        // Only the movement since the last event is added to the offset, and DragX/DragY are then
        // moved to the current point.
        viewport.MouseMove+=(_,e)=>{if(!crop.Dragging)return;var p=e.GetPosition(viewport);crop.OffsetX+=p.X-crop.DragX;crop.OffsetY+=p.Y-crop.DragY;crop.DragX=p.X;crop.DragY=p.Y;Clamp();};
        viewport.MouseLeftButtonUp+=(_,_)=>{crop.Dragging=false;viewport.ReleaseMouseCapture();};
        // Clears Dragging if capture is lost some other way, such as focus leaving the window, so
        // later mouse moves don't keep panning.
        viewport.LostMouseCapture+=(_,_)=>crop.Dragging=false;
        // Arrows move by 3, or by 12 with Shift, and plus/minus change zoom by 0.05, clamped to
        // the slider's 1–3 range. Other keys return without setting Handled, so they still reach
        // the rest of the window.
        viewport.KeyDown+=(_,e)=>{double step=Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)?12:3; switch(e.Key){case Key.Left:crop.OffsetX-=step;break;case Key.Right:crop.OffsetX+=step;break;case Key.Up:crop.OffsetY-=step;break;case Key.Down:crop.OffsetY+=step;break;case Key.OemPlus: case Key.Add:crop.Zoom+=.05;break;case Key.OemMinus: case Key.Subtract:crop.Zoom-=.05;break;default:return;}crop.Zoom=Math.Clamp(crop.Zoom,1,3);Clamp();e.Handled=true;};
        save.Click+=async(_,_)=>await SaveAvatarCrop(crop);
        // Closing the modal by any path releases the crop's pixels and preview and forgets it.
        ShowModal(true,()=>{avatarCrop?.Dispose();avatarCrop=null;});
        // Set after ShowModal, so focus goes back to the avatar trigger when the modal closes.
        modalReturnFocus=owner.Trigger;
        void Clamp()
        {
            // The preview scale still holds the zoom applied last, so a crop.Zoom that differs from it
            // was set by the keys and moves the slider; otherwise the slider moved and sets crop.Zoom.
            var (scale,move)=MotionTransform(picture);
            if(crop.Zoom!=scale.ScaleX) zoom.Value=crop.Zoom; else crop.Zoom=zoom.Value;
            // Each offset may move the scaled picture at most until its edge meets the square's
            // edge, so the square stays covered.
            double limitX=Math.Max(0,(crop.Source.Width*crop.BaseScale*crop.Zoom-crop.Side)/2), limitY=Math.Max(0,(crop.Source.Height*crop.BaseScale*crop.Zoom-crop.Side)/2);
            crop.OffsetX=Math.Clamp(crop.OffsetX,-limitX,limitX); crop.OffsetY=Math.Clamp(crop.OffsetY,-limitY,limitY);
            scale.ScaleX=scale.ScaleY=crop.Zoom; move.X=crop.OffsetX; move.Y=crop.OffsetY;
            // A changed framing drops the bytes encoded for an earlier try, so a retry sends what
            // is shown.
            crop.Encoded=null;
            zoomLabel.Text=$"Zbliżenie · {crop.Zoom.ToString("0.0",System.Globalization.CultureInfo.GetCultureInfo("pl-PL"))}×";
        }
    }
    static byte[] ExportAvatar(AvatarCrop crop)
    {
        // visualScale converts screen units to source pixels. For example, with BaseScale 0.35 and
        // Zoom 2 it is 0.7, and a crop.Side of 280 covers 400 source pixels.
        double visualScale=crop.BaseScale*crop.Zoom; int side=Math.Max(1,(int)Math.Round(crop.Side/visualScale));
        // Dragging the image right makes OffsetX positive, which moves the crop window left. For a
        // 1000 × 800 source with side 400 and OffsetX 70, x = 300 − 100 = 200; with OffsetY 0, y =
        // 200.
        int x=(int)Math.Round((crop.Source.Width-side)/2d-crop.OffsetX/visualScale), y=(int)Math.Round((crop.Source.Height-side)/2d-crop.OffsetY/visualScale);
        side=Math.Min(side,Math.Min(crop.Source.Width,crop.Source.Height));
        // The side is shrunk first so that clamping x and y keeps the whole square inside the
        // source.
        x=Math.Clamp(x,0,crop.Source.Width-side); y=Math.Clamp(y,0,crop.Source.Height-side);
        using var clone=crop.Source.Clone(context=>context.Crop(new(x,y,side,side)).Resize(512,512));
        // Strips EXIF, ICC and XMP, so the upload carries only pixels.
        clone.Metadata.ExifProfile=null; clone.Metadata.IccProfile=null; clone.Metadata.XmpProfile=null;
        using var output=new MemoryStream(); clone.Save(output,new ImagesWebp{Quality=90,FileFormat=SixLabors.ImageSharp.Formats.Webp.WebpFileFormatType.Lossy}); return output.ToArray();
    }
    void AvatarProgress(AvatarVisual owner,double progress)
    {
        if(owner.Ring==null) return;
        // Progress is clamped to 0.01–0.99 because an arc whose end point equals its start draws
        // nothing, so 0 and 1 would both render as empty. The radius is one unit less than half
        // the size so the stroke stays inside the bounds.
        double angle=Math.Clamp(progress,.01,.99)*Math.PI*2; double radius=owner.Size/2-1,center=owner.Size/2; var geometry=new StreamGeometry();
        // The arc starts at the top and sweeps clockwise; progress 0.25 gives an angle of π/2 and
        // ends at the right edge. The large-arc flag turns on once the angle passes π.
        using(var ctx=geometry.Open()) {ctx.BeginFigure(new(center,1),false,false);ctx.ArcTo(new(center+radius*Math.Sin(angle),center-radius*Math.Cos(angle)),new(radius,radius),0,angle>Math.PI,SweepDirection.Clockwise,true,false);}
        owner.Ring.Data=geometry;
    }
    async Task SaveAvatarCrop(AvatarCrop crop)
    {
        // avatarCrop!=crop means this crop's modal has already been replaced, so a click from an
        // old editor does nothing.
        if(avatarUploading || avatarCrop!=crop) return;
        if(client.Account?.profile.tag!=crop.Owner.Profile.tag)
        { crop.Error.Text="Konto zostało zmienione. Wybierz zdjęcie ponownie."; Announce(crop.Error,crop.Error.Text); return; }
        avatarUploading=true; crop.Error.Text=""; SetAvatarError(crop.Owner,""); crop.Save.Content="Zapisz avatar"; crop.Viewport.IsHitTestVisible=false; crop.ZoomSlider.IsEnabled=false;
        if(crop.Owner.UploadStatus!=null) {crop.Owner.UploadStatus.Text="Wysyłanie…";crop.Owner.UploadStatus.Visibility=Visibility.Visible; Announce(crop.Owner.UploadStatus,"Wysyłanie zdjęcia profilowego.");}
        crop.Error.Foreground=Theme.Brush("Ink3"); crop.Error.Text="Wysyłanie…"; Announce(crop.Error,crop.Error.Text);
        // The ring is started fire-and-forget with the current modal epoch, so it appears only if
        // this upload is still running in the same modal after the delay.
        int epoch=modalEpoch; _=ShowUploadRingAfterDelay(crop.Owner,epoch);
        try
        {
            // The ??= keeps the encoded bytes, so a retry after a failed upload re-sends the same
            // image without encoding it again, unless Clamp dropped them for a new framing.
            crop.Encoded??=await Task.Run(()=>ExportAvatar(crop));
            // The account is checked again after encoding, because it could have changed during
            // the await.
            if(client.Account?.profile.tag!=crop.Owner.Profile.tag) throw new InvalidOperationException("Konto zostało zmienione. Wybierz zdjęcie ponownie.");
            // Progress<double> is created on the UI thread, so its callbacks run there and can
            // update the ring.
            await client.UploadAvatar(crop.Encoded,"image/webp",new Progress<double>(p=>AvatarProgress(crop.Owner,p)));
            // A missing account after the upload is reported as an expired session instead of
            // refreshing a null profile.
            var profile=client.Account?.profile ?? throw new InvalidOperationException("Sesja wygasła. Zaloguj się ponownie.");
            await RefreshAvatar(crop.Owner,profile,true); RefreshSidebarAvatar();
            SetStatus("Zdjęcie profilowe zapisane.",false); CloseModal(false); AvatarSuccessPulse(crop.Owner);
        }
        catch(Exception ex) {crop.Error.Foreground=Theme.Brush("Danger");crop.Error.Text="Nie udało się zapisać zdjęcia. "+Friendly(ex); Announce(crop.Error,crop.Error.Text);crop.Save.Content="Spróbuj ponownie"; SetAvatarError(crop.Owner,"Zdjęcie nie zostało zmienione. Spróbuj ponownie.");}
        finally {avatarUploading=false;crop.Viewport.IsHitTestVisible=true;crop.ZoomSlider.IsEnabled=true;if(crop.Owner.Ring!=null) crop.Owner.Ring.Visibility=Visibility.Collapsed;if(crop.Owner.UploadStatus!=null) crop.Owner.UploadStatus.Visibility=Visibility.Collapsed;}
    }
    /// <summary>
    /// Waiting before showing the ring means an upload that finishes quickly never shows a ring.
    /// </summary>
    async Task ShowUploadRingAfterDelay(AvatarVisual owner,int epoch)
    {
        await Task.Delay(MotionMs("DurSpinnerDelay"));
        // Both the upload flag and the epoch are checked, so a ring is never shown for a finished
        // upload or a closed modal.
        if(avatarUploading && modalEpoch==epoch && owner.Ring!=null) {owner.Ring.Visibility=Visibility.Visible;AvatarProgress(owner,.02);}
    }
    void AvatarSuccessPulse(AvatarVisual owner)
    {
        // Skipped when motion is turned off or the visual has no trigger element to scale.
        if(!MotionEnabled || owner.Trigger==null) return;
        var scale=MotionTransform(owner.Trigger).scale;
        // Goes up to 1.06 at 100 ms and settles back to 1 at 240 ms; the same animation drives
        // both axes so the scaling stays uniform.
        var anim=new DoubleAnimationUsingKeyFrames{Duration=TimeSpan.FromMilliseconds(240)};
        anim.KeyFrames.Add(new SplineDoubleKeyFrame(1.06,KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(100)),new KeySpline(.34,1,.64,1)));
        anim.KeyFrames.Add(new SplineDoubleKeyFrame(1,KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(240)),EaseOut));
        scale.BeginAnimation(ScaleTransform.ScaleXProperty,anim);scale.BeginAnimation(ScaleTransform.ScaleYProperty,anim);
    }
    async Task RemoveAvatarPhoto(AvatarVisual owner)
    {
        // Shares the avatarUploading flag with uploads, so removing and saving a photo can't run
        // at the same time.
        if(avatarUploading) return; avatarUploading=true; SetAvatarError(owner,"");
        try
        {
            await client.RemoveAvatar();
            // The owner is refreshed only if a profile is still present, while the sidebar is
            // always refreshed.
            if(client.Account?.profile is {} profile) await RefreshAvatar(owner,profile,true);
            RefreshSidebarAvatar();
            SetStatus("Zdjęcie usunięte. Profil używa teraz inicjałów.",false);
        }
        catch(Exception ex) {SetAvatarError(owner,"Nie udało się usunąć zdjęcia. "+Friendly(ex));}
        finally {avatarUploading=false;}
    }
    void ResetDownloadView()
    {
        // Increments downloadTransition and clears every stored panel element reference, setting
        // the step arrays to empty rather than null. downloadPanelShown is set to null, not false.
        ResetDownloadTray(); downloadTransition++;downloadHero=downloadPanel=null;downloadPercent=downloadPercentLabel=downloadHeading=downloadSubtitle=downloadStageTitle=downloadSizeValue=downloadSpeedValue=downloadEtaValue=downloadSizeLabel=downloadSpeedLabel=downloadEtaLabel=null;downloadMeter=null;downloadFill=null;downloadDismiss=null;downloadSteps=Array.Empty<Border>();downloadStepLabels=Array.Empty<TextBlock>();downloadPanelShown=null;downloadReadyActionShown=false;
    }
}
