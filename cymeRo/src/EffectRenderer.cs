/*
 * Wraps one off-screen render target and an optional effect so that subclasses can draw a shaded
 * quad into it. The constructor allocates a single-quad batch covering the whole resolution, a
 * dynamic quad for arbitrary source and destination rectangles, and the target itself, all owned
 * by the dispose collector, then clears the target to transparent black. Each Render overload
 * binds the stored views, draws with pass 0 of the effect's current technique, calls the
 * OnRendered hook and returns the target. BindEffectParameters fills fields by reflection from the
 * effect's parameters and techniques of the same names.
 */
using System.Reflection;

using System.Windows;

using SharpDX;
using SharpDX.Toolkit;
using SharpDX.Toolkit.Graphics;

using RectangleF = SharpDX.RectangleF;
using RenderTargetView = SharpDX.Direct3D11.RenderTargetView;

using cymeRo.Base.VideoSource;
using zalmeRa;

abstract class EffectRenderer : DisposableComponent
{
  internal readonly SharpDXContext context;
  protected readonly GraphicsDevice device;
  protected readonly Effect effect;

  protected Rectangle bounds;

  protected QuadGeometry.QuadBatch quadBatch;

  protected QuadGeometry.FullScreenQuad fullScreenQuad;
  protected RenderTarget2D renderTarget;

  /// <summary>
  /// Views bound by Render and cleared by Clear; at first only renderTarget, but BindRenderTargets
  /// replaces it with whatever array it is given.
  /// </summary>
  protected RenderTargetView[] renderTargetViews;
  /// <summary>
  /// Holds one over the texture size so a shader can step one texel; stays null when there is no
  /// effect or the effect lacks that parameter.
  /// </summary>
  protected EffectParameter sizeParameter;

  internal EffectRenderer(SharpDXContext sdx, string fxName, PixelFormat pixelFmt, VideoResolution res, int surfWidth = 1)
  {
    context = sdx;

    device = sdx.Device;

    bounds = new Rectangle(0, 0, res.Width, res.Height);

    // One quad, set by InitializeQuads to map the whole res-sized area onto itself; its buffers
    // are immutable once Create returns.
    quadBatch = QuadGeometry.QuadBatch.Create(disposeCollector, device, res.Width, res.Height, maxColumnCount: 1, null);
    fullScreenQuad = QuadGeometry.FullScreenQuad.Create(disposer: disposeCollector, device);

    renderTarget = SharpDXFactory.AllocRenderTarget2D(disposeCollector, device, bounds.Width, bounds.Height, pixelFmt, TextureFlags.ShaderResource | TextureFlags.RenderTarget, surfWidth);

    renderTargetViews = new RenderTargetView[1];
    // The single view is the render target itself, converted to its view.
    renderTargetViews[0] = renderTarget;

    // Must come after the views array is filled, since Clear iterates renderTargetViews.
    Clear(new Color(0,0,0,0));

    // With a null fxName no effect is created, and draws run with whatever shaders are already
    // bound, since the quad draws skip Apply and UnApply for a null effect.
    if (fxName != null)
    {
      this.effect = SharpDXFactory.CreateEffect(disposeCollector, sdx, fxName);

      sizeParameter = this.effect.Parameters[EncryptedResourceLoader.GetString(382285804)];

      // For a 1920x1080 resolution this sets (1/1920, 1/1080), about (0.00052, 0.00093).
      if (sizeParameter != null) this.sizeParameter.SetValue(new Vector2(1.0f/res.Width, 1.0f/ res.Height));
    }
  }

  public GraphicsDevice GetDevice() => device;
  public RenderTarget2D GetRenderTarget() => renderTarget;
  public Effect GetEffect() => effect;

  public int GetWidth() => renderTarget.Width;
  public int GetHeight() => renderTarget.Height;

  /// <summary>
  /// Texture coordinate of a column's centre: column 3 of an 8-wide texture gives 3.5 / 8 = 0.4375.
  /// </summary>
  public static float TexelCenter(int colIndex, int d3dTextureWidth) => (float)(colIndex + .5) / d3dTextureWidth;

  protected Texture2DBase Render()
  {
    this.BindRenderTargets();
    this.quadBatch.Draw(this.effect);
    this.OnRendered();
    return this.renderTarget;
  }
  protected Texture2DBase Render(Texture2DBase src, FloatRect dstRect, FloatRect srcRectPix)
  {
    this.BindRenderTargets();

    // src is used only for its size, to turn srcRectPix into texture coordinates; the texture is
    // not bound here.
    fullScreenQuad.Draw(effect, src.Width, src.Height, dstRect, srcRectPix);

    this.OnRendered();

    return this.renderTarget;
  }
  protected Texture2DBase Render(Texture2DBase src, Rectangle dstRect, Rectangle srcRectPix) 
    => this.Render(src, new FloatRect(dstRect), new FloatRect(srcRectPix));

  /// <summary>
  /// Same as the texture overload but takes the texture size directly.
  /// </summary>
  protected Texture2DBase Render(int pixelWidthTex, int pixelHeightTex, Rectangle dst, Rectangle src)
  {
    this.BindRenderTargets();
    fullScreenQuad.Draw(this.effect, pixelWidthTex, pixelHeightTex, dst, src);
    this.OnRendered();
    return this.renderTarget;
  }

  protected void RenderTo(Texture2DBase src, RenderTarget2D dstRT, Rectangle dstRect, Rectangle srcRectPix)
  {
    // Binds dstRT for this draw only; the stored renderTargetViews are restored afterwards, so
    // later Render or Clear calls still act on renderTarget.
    var savedViews = this.renderTargetViews;
    this.BindRenderTargets(new RenderTargetView[] { dstRT });

    fullScreenQuad.Draw(this.effect, src.Width, src.Height, dstRect, srcRectPix);

    this.OnRendered();
    this.renderTargetViews = savedViews;
  }
  //
  // clear all render targets
  //
  public void Clear(Color clearColor)
  {
    for (var i = 0; i < this.renderTargetViews.Length; i++)
    {
      device.Clear(this.renderTargetViews[i], clearColor);
    }
  }

  public virtual void Clear() => this.Clear(new Color(0, 0, 0, 0));
  protected virtual void OnRendered()
  {
  }
  protected virtual void BindRenderTargets() => this.BindRenderTargets(renderTargetViews);
  /// <summary>
  /// Stores the array it is given, so the views that Clear later acts on are whatever was bound
  /// most recently outside RenderTo.
  /// </summary>
  protected virtual void BindRenderTargets(RenderTargetView[] rts)
  {
    this.renderTargetViews = rts;
    this.device.SetRenderTargets(rts);
  }

  /// <summary>
  /// Writes the four matrix rows to v[ofs] through v[ofs + 3], so v needs at least ofs + 4 entries.
  /// </summary>
  public static void CopyMatrixRows(Matrix mx, Vector4[] v, int ofs)
  {
    v[ofs++] = new Vector4(mx.M11, mx.M12, mx.M13, mx.M14);
    v[ofs++] = new Vector4(mx.M21, mx.M22, mx.M23, mx.M24);
    v[ofs++] = new Vector4(mx.M31, mx.M32, mx.M33, mx.M34);

    v[ofs++] = new Vector4(mx.M41, mx.M42, mx.M43, mx.M44);
  }

  public static void BindEffectParameters(Effect effect) => BindEffectParameters(effect, effect);
  /// <summary>
  /// Scans root's public and non-public instance fields and sets each EffectParameter or
  /// EffectTechnique field to the effect's entry of the same name; the one-argument form uses the
  /// effect itself as root.
  /// </summary>
  public static void BindEffectParameters(object root, Effect effect)
  {
    var fi = root.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    foreach (var f in fi)
    {
      if (f.FieldType == typeof(EffectParameter))
      {
        var v = effect.Parameters[f.Name];
        f.SetValue(root, v);
      }
      else if (f.FieldType == typeof(EffectTechnique))
      {
        var v = effect.Techniques[f.Name];
        f.SetValue(root, v);
      }

    }

  }

}
