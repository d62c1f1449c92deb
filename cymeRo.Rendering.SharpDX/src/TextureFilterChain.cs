/*
 * Composes texture filters so that the output of one becomes the input of the next. ChainMultiple
 * folds a sequence from left to right into nested two-filter chains. Dispose forwards to both
 * children only when the chain owns them.
 */
using System;
using System.Collections.Generic;
using cytaRia;
using SharpDX.Toolkit.Graphics;

namespace cymeRo.Rendering.SharpDX
{
    public class TextureFilterChain : ITextureFilter, IDisposable
    {
        private readonly ITextureFilter first;
        private readonly ITextureFilter second;
        private readonly bool ownsChildren;

        public static ITextureFilter ChainMultiple(IEnumerable<ITextureFilter> filters, bool ownsChildren = true)
        {
            ITextureFilter result = null;
            foreach (var filter in filters)
            {
                // For example, [a, b, c] becomes Chain(Chain(a, b), c). An empty sequence returns
                // null, and a single filter is returned unwrapped, so no chain owns it and the
                // caller must dispose it.
                if (result == null)
                    result = filter;
                else
                    result = new TextureFilterChain(result, filter, ownsChildren);
            }
            return result;
        }
        public TextureFilterChain(ITextureFilter first, ITextureFilter second, bool ownsChildren = true)
        {
            this.first = first;
            this.second = second;
            this.ownsChildren = ownsChildren;
        }

        public void Dispose()
        {
            if (ownsChildren)
                DisposableHelper.SafeDispose(first, second);
        }

        public Texture2DBase Apply(Texture2DBase input)
        {
            var intermediate = first.Apply(input);
            // The first filter's result is passed straight on as the second filter's input.
            return second.Apply(intermediate);
        }
    }
}
