/*
 * Lists the four states a scene reports through IScene.StatusCode.
 */
namespace Ellaren.Adapt
{
    public enum StatusCode
    {
        RUNNING, CLOSED, NEW_GAME, MAIN_MENU
    }
}
