// Stand-in for the game's scenes, made in code: the managers that live for the whole game and the
// title screen with its menu. The host program calls Boot once.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class World
{
    public const string TitleScene = "tt_title";
    public const string BreachScene = "tt_foyer";

    public static void Boot()
    {
        Engine.SceneLoaded += OnSceneLoaded;
        Engine.ResourceLoader = path => null;
        GameManager.LevelRequested += OnLevelRequested;
        var root = new GameObject("_GameManager");
        root.AddComponent<GameManager>();
        foreach (Type t in new[] { typeof(Pixelator), typeof(PhysicsEngine), typeof(InControlInputAdapter), typeof(BraveInput), typeof(GameCursorController), typeof(AmmonomiconController), typeof(GameUIRoot) })
            new GameObject(t.Name, t).transform.SetParent(root.transform, false);
        var camera = new GameObject("Main Camera", typeof(Camera), typeof(CameraController));
        camera.transform.SetParent(root.transform, false);
        GameManager.Instance.MainCameraController = camera.GetComponent<CameraController>();
        Engine.LoadScene(TitleScene);
    }

    private static void OnLevelRequested(GameManager gm, string what)
    {
        if (what == "title") Engine.Later(0.1f, () => Engine.LoadScene(TitleScene));
        else if (what == "foyer") Engine.Later(0.1f, () => Engine.LoadScene(BreachScene));
    }

    private static void OnSceneLoaded(string scene)
    {
        GameManager gm = GameManager.Instance;
        if (scene == TitleScene) BuildTitle();
        if (scene == BreachScene) BuildBreach();
        gm.LevelLoaded(scene, scene == BreachScene);
    }

    private static dfButton Button(dfControl parent, string text, float y)
    {
        dfButton b = parent.AddControl<dfButton>();
        b.name = text;
        b.Text = text;
        b.RelativePosition = new Vector3(0f, y, 0f);
        return b;
    }

    private static void BuildTitle()
    {
        var menu = new GameObject("MainMenu", typeof(dfGUIManager));
        dfControl panel = menu.AddComponent<dfControl>();
        MainMenuFoyerController title = menu.AddComponent<MainMenuFoyerController>();
        title.NewGameButton = Button(panel, "NEW GAME", 0f);
        title.ContinueGameButton = Button(panel, "CONTINUE", 40f);
        title.ContinueGameButton.IsVisible = false;
        title.ControlsButton = Button(panel, "OPTIONS", 80f);
        title.XboxLiveButton = Button(panel, "XBOX LIVE", 120f);
        title.XboxLiveButton.IsVisible = false;
        title.QuitGameButton = Button(panel, "QUIT", 160f);
        title.NewGameButton.Click += (c, e) => GameManager.Instance.LoadCharacterSelect();
        title.QuitGameButton.Click += (c, e) => Application.Quit();
    }

    private static void BuildBreach()
    {
        GameManager.Instance.Dungeon = null;
        GameManager.Instance.IsSelectingCharacter = true;
        new GameObject("Foyer").AddComponent<Foyer>();
    }
}
