/*
 * Creates MainGame, runs it, and disposes of it when Run returns.
 */
using System;

namespace Ellaren.Adapt
{
    public static class Program
    {
        [STAThread]
        static void Main()
        {
            using (var game = new MainGame())
            {
                game.Run();
            }
        }
    }
}
