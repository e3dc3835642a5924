namespace Rac1Launcher {
  // What the Controller shows and asks, on the window's side.
  interface IView {
    void Step(string text);
    void StepDetail(string text);
    void Progress(int percent);
    void Log(string line);
    bool Ask(string title, string text);
  }

  enum GameState { Unknown, NotInstalled, NeedsSetup, Ready }
}
