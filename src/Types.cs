namespace SimpleTeamLives
{
    // What happens at a full wipe with no lives left.
    public enum GameOverMode { Fire, Warn }

    // What a takeoff with deaths costs.
    public enum LifeLossMode { WipeOnly, PerDeath }

    public enum TakeoffResult { NoChange, Deducted, FireTeam, ZeroWarning }

    // The lives before and after one takeoff, and the deaths it counted.
    public class TakeoffOutcome
    {
        public int Before;
        public int After;
        public int Dead;
        public TakeoffResult Result;
    }

    public class TakeoffDecision
    {
        public bool TeamLivesOn;
        public TakeoffOutcome Outcome;
        public bool KeepShipScrap;
    }

    // How the terminal page reads a lives value.
    public enum LivesView { Count, NotLoaded, OffByConfig, OffByError }
}
