/*
 * Builds textured quads for the renderers: SetQuad turns a destination rectangle in pixels into
 * clip-space corners and a source rectangle in pixels into texture coordinates divided by a given
 * texture size. QuadBatch fills a fixed number of quads on the CPU, uploads them once into
 * immutable vertex and index buffers and afterwards can only draw, so AddQuad works only before
 * that upload and DrawQuads only after it. FullScreenQuad instead keeps one dynamic vertex buffer
 * and rewrites its four vertices on every draw, scaled against the current viewport. Both draw
 * indexed triangle lists with culling and depth testing off.
 */
using System;

using SharpDX;

using SharpDX.Toolkit;
using SharpDX.Toolkit.Graphics;

using cymeRo.Base.VideoSource;
using zalmeRa;

using Buffer = SharpDX.Toolkit.Graphics.Buffer;
using ResourceUsage = SharpDX.Direct3D11.ResourceUsage;

sealed class QuadGeometry
{
  public struct Vertex
  {
    public Vector3 Position;
    /// <summary>
    /// The third component carries SetQuad's flip flags, not a depth coordinate.
    /// </summary>
    public Vector3 TextureCoordinate;

    /// <summary>
    /// Position sits at byte offset 0 and the texture coordinate at offset 12, right after
    /// Position's three floats.
    /// </summary>
    public static VertexElement[] Elements = new VertexElement[]
    {
      VertexElement.Position<Vector3>(0, 0),
      VertexElement.TextureCoordinate<Vector3>(0, 12),
    };

    public static int GetSizeInBytes() => System.Runtime.InteropServices.Marshal.SizeOf(typeof(Vertex));
  }

  /// <summary>
  /// Two triangles per quad, 0-1-2 and 0-2-3, over corners in the order SetQuad writes them:
  /// top-left, top-right, bottom-right, bottom-left.
  /// </summary>
  private static readonly int[] QuadIndices = new[] { 0, 1, 2, 0, 2, 3 };
  //
  // QuadsBuffer
  //
  public sealed class QuadBatch : DisposableComponent
  {
    private readonly GraphicsDevice device;
    private readonly int width;
    private readonly int height;
    private readonly int maxQuadCount;
    /// <summary>
    /// Set by CreateBuffers, after which vertices and indices are null; AddQuad and DrawQuads check
    /// it to enforce the build-then-draw order.
    /// </summary>
    private bool isReadOnly;

    private Vertex[] vertices;
    private SharpDX.Toolkit.Graphics.Buffer<Vertex> vertexBuffer;
    private int[] indices;
    private SharpDX.Toolkit.Graphics.Buffer<int> indexBuffer;

    private readonly VertexInputLayout inputLayout;

    private QuadBatch(GraphicsDevice device, int w, int h, int maxColumnCount)
    {
      width = w;
      height = h;
      this.device = device;
      maxQuadCount = maxColumnCount;

      // Four vertices and six indices per quad, so maxColumnCount 3 gives 12 vertices and 18
      // indices.
      vertices = new Vertex[maxColumnCount * 4];
      indices = new int[QuadIndices.Length * maxColumnCount];

      inputLayout = SharpDXFactory.AllocVertexInputLayout(0, Vertex.Elements);
    }

    /// <summary>
    /// The order matters: default quads are written, then init may overwrite them through AddQuad,
    /// and only then are the buffers created; after Create returns, AddQuad throws.
    /// </summary>
    public static QuadBatch Create(DisposeCollector disposer, GraphicsDevice device, int w, int h, int maxColumnCount, Action<QuadBatch> init)
    {
      var batch = new QuadBatch(device, w, h, maxColumnCount);

      batch.InitializeQuads();

      init?.Invoke(batch);

      batch.CreateBuffers();

      return disposer.Collect(batch);
    }
    private void InitializeQuads()
    {
      for (int i = 0; i < maxQuadCount; ++i)
      {
        for (int j = 0; j < QuadIndices.Length; ++j) 
          indices[i * QuadIndices.Length + j] = i * 4 + QuadIndices[j];

        var r = new FloatRect(0, 0, this.width, this.height);

        // Passes width and height as the texture size, so each default quad maps the full area to
        // clip space -1 to 1 and texture coordinates 0 to 1.
        this.AddQuad(width, height, r, r, i);
      }
    }
    private void CreateBuffers()
    {
      this.vertexBuffer = SharpDXFactory.AllocBufferVertex(this.disposeCollector, this.device, this.vertices, ResourceUsage.Immutable);
      this.indexBuffer = SharpDXFactory.AllocBufferIndex(this.disposeCollector, this.device, this.indices, ResourceUsage.Immutable);

      // The CPU copies are dropped once uploaded to the immutable buffers.
      this.vertices = null;
      this.indices = null;
      this.isReadOnly = true;
    }
    public int QuadCount() => maxQuadCount;
    public void AddQuad(int colIndex, int rowIndex, Rectangle destRect, Rectangle srcRect, int i)
      => this.AddQuad(colIndex, rowIndex, new FloatRect(destRect), new FloatRect(srcRect), i);

    public void AddQuad(int colIndex, int rowIndex, FloatRect destRect, FloatRect srcRect, int i) 
      => this.AddQuad(colIndex, rowIndex, destRect, srcRect, i, 0);
    public void AddQuad(int colIndex, int rowIndex, Rectangle destRect, Rectangle srcRect, int i, int flipBits) 
      => this.AddQuad(colIndex, rowIndex, new FloatRect(destRect), new FloatRect(srcRect), i, flipBits);

    public void AddQuad(int colIndex, int rowIndex, FloatRect destRect, FloatRect srcRect, int i, int flipBits)
    {
      if (this.isReadOnly) throw new InvalidOperationException(EncryptedResourceLoader.GetString(382285820));

      // colIndex and rowIndex become SetQuad's divisors for the source rectangle, while the
      // batch's width and height set the clip-space scale.
      SetQuad(vertices, i * 4, width, height, colIndex, rowIndex, destRect, srcRect, flipBits);
    }
    public void Draw() => this.DrawQuads(this.QuadCount());
    public void DrawQuads(int gpuQuadCount)
    {
      if (!this.isReadOnly) throw new InvalidOperationException(EncryptedResourceLoader.GetString(382285631));

      var c = device;

      c.SetRasterizerState(c.RasterizerStates.CullNone);
      c.SetDepthStencilState(c.DepthStencilStates.None);
      c.SetVertexInputLayout(this.inputLayout);
      c.SetVertexBuffer(this.vertexBuffer);
      c.SetIndexBuffer(this.indexBuffer, true);

      // Four vertices per quad, halved and tripled, is six indices per quad, so 3 quads draw 18
      // indices.
      int v = ((gpuQuadCount * 4) / 2) * 3;

      c.DrawIndexed(PrimitiveType.TriangleList, v, 0, 0);
    }
    public void Draw(Effect effect)
    {
      // Only pass 0 of the current technique is applied; any further passes are not run.
      if (effect != null) effect.CurrentTechnique.Passes[0].Apply();

      Draw();

      if (effect != null) effect.CurrentTechnique.Passes[0].UnApply();
    }
  }

  //
  // QuadBuffer
  //
  public sealed class FullScreenQuad : DisposableComponent
  {
    private readonly GraphicsDevice device;

    private Vertex[] vertices;
    private SharpDX.Toolkit.Graphics.Buffer<Vertex> vertexBuffer;
    private SharpDX.Toolkit.Graphics.Buffer<int> indexBuffer;

    private readonly VertexInputLayout inputLayout;

    private FullScreenQuad(GraphicsDevice device)
    {
      this.device = device;
      // These zeroed vertices only size the dynamic buffer; Draw overwrites them each time.
      vertices = new Vertex[4];

      vertexBuffer = SharpDXFactory.AllocBufferVertex(this.disposeCollector, device, vertices, ResourceUsage.Dynamic);
      // The shared six-entry index pattern serves the single quad.
      indexBuffer = SharpDXFactory.AllocBufferIndex(this.disposeCollector, device, QuadIndices, ResourceUsage.Immutable);

      inputLayout = SharpDXFactory.AllocVertexInputLayout(0, Vertex.Elements);
    }

    public static FullScreenQuad Create(DisposeCollector disposer, GraphicsDevice device) => disposer.Collect(new FullScreenQuad(device));

    public void Draw(Effect effect, int pixelWidthTex, int pixelHeightTex, Rectangle dst, Rectangle src)
      => this.Draw(effect, pixelWidthTex, pixelHeightTex, new FloatRect(dst), new FloatRect(src));
    public void Draw(Effect effect, int pixelWidthTex, int pixelHeightTex, FloatRect dst, FloatRect src)
    {
      if (effect != null) effect.CurrentTechnique.Passes[0].Apply();

      this.Draw(pixelWidthTex, pixelHeightTex, dst, src);

      if (effect != null) effect.CurrentTechnique.Passes[0].UnApply();
    }
    public void Draw(int pixelWidthTex, int pixelHeightTex, FloatRect dst, FloatRect src)
    {
      int v = 6;

      // The destination is scaled against the current viewport, so dst is in viewport pixels: on a
      // 1280x720 viewport, dst (0, 0, 640, 720) covers clip x from -1 to 0.
      SetQuad(this.vertices, 0, device.Viewport.Width, device.Viewport.Height, pixelWidthTex, pixelHeightTex, dst, src, 0);

      // Discard lets the whole buffer be replaced, so draws already issued that read the old
      // contents are not affected.
      vertexBuffer.SetData(vertices, 0, 0, 0, SetDataOptions.Discard);

      device.SetRasterizerState(device.RasterizerStates.CullNone);
      device.SetDepthStencilState(device.DepthStencilStates.None);
      device.SetVertexInputLayout(inputLayout);
      device.SetVertexBuffer(vertexBuffer);
      device.SetIndexBuffer(indexBuffer, true);

      device.DrawIndexed(PrimitiveType.TriangleList, v, 0, 0);
    }
  }
  /// <summary>
  /// dxi1 and dxi2 are the texture width and height in pixels that divide the source rectangle.
  /// </summary>
  private static void SetQuad(Vertex[] quads, int qi, float screenW, float screenH, int dxi1, int dxi2, FloatRect desRect1, FloatRect srcRectPix1, int flipFlags = 0)
  {
    float hW = screenW / 2.0f;
    float hH = screenH / 2.0f;

    // Zero offsets, so the clip-space corners are not shifted.
    float sHW = 0.0f;
    float sHH = 0.0f;

    // Pixel x to clip x: with screenW 1920, Left 480 gives (480 - 960) / 960 = -0.5; y is flipped,
    // so Top 0 gives +1 and Bottom equal to screenH gives -1.
    float texX1 = ((desRect1.Left - hW) / hW) + sHW;
    float texY1 = ((hH - desRect1.Top) / hH) - sHH;

    float texX2 = ((desRect1.Right() - hW) / hW) + sHW;
    float texY2 = ((hH - desRect1.Bottom()) / hH) - sHH;

    var denW = dxi1;
    var denH = dxi2;

    // Source pixels to texture coordinates, e.g. Left 64 over a width of 256 gives 0.25.
    float srcdxX1 = (float)srcRectPix1.Left / denW;
    float srcdxY1 = (float)srcRectPix1.Top / denH;

    float srcdxX2 = (float)srcRectPix1.Right() / denW;
    float srcdxY2 = (float)srcRectPix1.Bottom() / denH;

    quads[qi + 0].Position = new Vector3(texX1, texY1, 0);
    quads[qi + 0].TextureCoordinate = new Vector3(srcdxX1, srcdxY1, flipFlags);

    quads[qi + 1].Position = new Vector3(texX2, texY1, 0);
    quads[qi + 1].TextureCoordinate = new Vector3(srcdxX2, srcdxY1, flipFlags);

    quads[qi + 2].Position = new Vector3(texX2, texY2, 0);
    quads[qi + 2].TextureCoordinate = new Vector3(srcdxX2, srcdxY2, flipFlags);

    quads[qi + 3].Position = new Vector3(texX1, texY2, 0);
    quads[qi + 3].TextureCoordinate = new Vector3(srcdxX1, srcdxY2, flipFlags);
  }

}
