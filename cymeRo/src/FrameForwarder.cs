/*
 * Passes frame byte arrays from a buffered source on to the provider's ProcessFrame. PushFrame
 * throws InvalidOperationException for any rotation other than None, and it does so before
 * subscribing.
 */
using zalleLixDepthSensorCalibration;

internal sealed class FrameForwarder : IDepthFrameSink, IFrameSink
{
   private readonly IFrameProvider modifier;

   public FrameForwarder( IFrameProvider modifier )
   {
      this.modifier = modifier;
   }

   public void PushFrame( IBufferedFrameSource outputBuffer, VideoRotation rotation )
   {
      if( rotation != VideoRotation.None )
      {
         throw new System.InvalidOperationException();
      }
      outputBuffer.Subscribe( new System.Action<byte[]>( HandleFrame ) );
   }

   private void HandleFrame( byte[] frame )
   {
      modifier.ProcessFrame( frame );
   }
}
