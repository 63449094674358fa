// Stand-in for the game's Online / Offline selector: notes in its working folder that it started, then exits.
static class Selector{static void Main()=>System.IO.File.AppendAllText("selector.log","started\n");}
