// Stand-in for the SharpDX 2.x Toolkit's effects (Effect, EffectData, EffectPool, parameters, techniques, passes;
// not served). EffectData keeps the compiled effect's bytes as read; an Effect needs a device, which the stand-in
// never creates.
using System.Collections.Generic;
using System.IO;

namespace SharpDX.Toolkit.Graphics
{
    public class EffectData
    {
        private EffectData(byte[] bytes)
        {
            Bytes = bytes;
        }

        public byte[] Bytes { get; }

        public static EffectData Load(byte[] buffer) => new EffectData(buffer);

        public static EffectData Load(Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return new EffectData(memory.ToArray());
            }
        }
    }

    public class EffectPool
    {
    }

    public class Effect : Component
    {
        public Effect(GraphicsDevice device, EffectData effectData, EffectPool effectPool = null) => throw GraphicsDevice.NoDevice();

        public GraphicsDevice GraphicsDevice => throw GraphicsDevice.NoDevice();
        public EffectParameterCollection Parameters => throw GraphicsDevice.NoDevice();
        public EffectTechniqueCollection Techniques => throw GraphicsDevice.NoDevice();
        public EffectTechnique CurrentTechnique { get => throw GraphicsDevice.NoDevice(); set => throw GraphicsDevice.NoDevice(); }
    }

    public class EffectParameterCollection
    {
        public EffectParameter this[string name] => throw GraphicsDevice.NoDevice();
    }

    public class EffectParameter
    {
        public T GetValue<T>() where T : struct => throw GraphicsDevice.NoDevice();
        public void SetValue<T>(T value) where T : struct => throw GraphicsDevice.NoDevice();
        public void SetValue<T>(T[] values) where T : struct => throw GraphicsDevice.NoDevice();
        public T GetResource<T>() where T : class => throw GraphicsDevice.NoDevice();
        public void SetResource<T>(T resourceValue) where T : class => throw GraphicsDevice.NoDevice();
    }

    public class EffectTechniqueCollection
    {
        public EffectTechnique this[string name] => throw GraphicsDevice.NoDevice();
    }

    public class EffectTechnique
    {
        public IReadOnlyList<EffectPass> Passes => throw GraphicsDevice.NoDevice();
    }

    public class EffectPass
    {
        public void Apply() => throw GraphicsDevice.NoDevice();
        public void UnApply(bool fullUnApply = false) => throw GraphicsDevice.NoDevice();
    }
}
