// Objects and components are made with the example's own scene helpers, Obj and Add.
global using static Scenes;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts from an empty world: the stand-in destroys everything and resets time and input.
public abstract class World
{
    protected const float Frame = 1f / 60f;
    protected World() { Host.Reset(); }

    protected static void Run(float seconds) => Host.Run(seconds, Frame);

    // The player as the Game scene holds it: tagged "Player", with a CharacterController.
    protected static GameObject Player(Vector3 position)
    {
        var player = Obj("Player", null, position);
        player.tag = "Player";
        Add<CharacterController>(player, ("center", new Vector3(0f, 1f, 0f)));
        return player;
    }

    // The Game scene as the example builds it, loaded and stepped one frame.
    protected static void GameScene()
    {
        Host.RegisterScene("Game", Scenes.Game);
        UnityEngine.SceneManagement.SceneManager.LoadScene("Game");
        Host.Step(Frame);
    }
}
