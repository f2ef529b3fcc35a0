/*
 * Declares a scene contract with setup, per-frame update and draw taking XNA GameTime, plus a
 * reported status.
 */
using Microsoft.Xna.Framework;

namespace Ellaren.Adapt
{
    public interface IScene
    {
        void Init();
        void Update(GameTime gameTime);
        void Draw(GameTime gameTime);
        StatusCode StatusCode { get; }
    }
}
