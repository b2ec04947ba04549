// Stand-in for CoreAnimation of .NET for macOS, which cannot be had here: layers keep what is set on
// them and the animations added to them; nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using CoreGraphics;
using Foundation;

namespace CoreAnimation
{
    public class CALayer : NSObject
    {
        private readonly Dictionary<string, CAAnimation> _animations = new Dictionary<string, CAAnimation>();

        public virtual CGPoint AnchorPoint { get; set; } = new CGPoint(0.5f, 0.5f);

        public virtual CGColor BackgroundColor { get; set; }

        public virtual CGColor BorderColor { get; set; }

        public virtual NFloat BorderWidth { get; set; }

        public virtual NFloat CornerRadius { get; set; }

        public virtual bool MasksToBounds { get; set; }

        public virtual CGPoint Position { get; set; }

        public virtual void AddAnimation(CAAnimation animation, string key) => _animations[key ?? $"animation{_animations.Count}"] = animation;

        public virtual void RemoveAllAnimations() => _animations.Clear();
    }

    public class CAAnimation : NSObject
    {
        public virtual double Duration { get; set; }

        public virtual float RepeatCount { get; set; }
    }

    public class CAPropertyAnimation : CAAnimation
    {
    }

    public class CABasicAnimation : CAPropertyAnimation
    {
        /// <summary>
        /// The key path is ignored here and no property is animated, unlike the real FromKeyPath,
        /// which ties the animation to that key path.
        /// </summary>
        public static CABasicAnimation FromKeyPath(string path) => new CABasicAnimation();

        public virtual NSObject From { get; set; }

        public virtual NSObject To { get; set; }
    }
}
