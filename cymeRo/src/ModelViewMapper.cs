/*
 * Chooses a frame provider for a device configuration from the runtime type of its settings. Each
 * table key is an interface; the first key the settings object implements selects a factory. Every
 * factory builds its view from the settings' frame count, and the color view also takes the
 * configuration's bitmap format.
 */
using System;
using System.Collections.Generic;

sealed class ModelViewMapper
{
 /// <summary>
 /// When the settings implement more than one listed interface, the winner depends on the
 /// dictionary's enumeration order.
 /// </summary>
 readonly IReadOnlyDictionary<Type, Func<UndistortedFrameSource, IFrameProvider>> factories = new Dictionary<Type, Func<UndistortedFrameSource, IFrameProvider>>
 {
  {typeof(ICalibrationSource), CreatePixelBuffer},
  {typeof(IRotatedVideoSource), CreateMonoView},
  {typeof(IRotationSource), CreateMonoView},
  {typeof(IOptionalCountSource), CreateColorView},
  {typeof(IBitmapFormatProvider), CreateColorView},
  {typeof(IYuvSource), CreateDepthView}
 };

 public ModelViewMapper()
 {
 }

 public IFrameProvider CreateView(UndistortedFrameSource configuration)
 {
  foreach(var kvp in factories)
   if(kvp.Key.IsAssignableFrom(configuration.GetSettings().GetType()))
   {
    var result = kvp.Value(configuration);

    return result;
   }

  // Settings matching no key end in NotSupportedException, with the firmware version placed in the
  // message.
  throw new NotSupportedException(EncryptedResourceLoader.GetString(382308159) + configuration.GetFirmwareVersion() + EncryptedResourceLoader.GetString(382308161));
 }

 static IFrameProvider CreatePixelBuffer(UndistortedFrameSource configuration) => new PixelBuffer(configuration.GetSettings().GetFrameCount());

 static IFrameProvider CreateMonoView(UndistortedFrameSource configuration) => new MonoView(configuration.GetSettings().GetFrameCount());

 static IFrameProvider CreateColorView(UndistortedFrameSource configuration) => new ColorView(configuration.GetSettings().GetFrameCount(), configuration.GetBitmapFormat2());

 static IFrameProvider CreateDepthView(UndistortedFrameSource configuration) => new DepthView(configuration.GetSettings().GetFrameCount());
}
