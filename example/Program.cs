namespace Example {
    // Starts the plug-in as the mod loader would, then runs one command a line from standard input.
    internal static class Program {
        private static void Main() {
            var world = new World();
            System.Console.WriteLine(world.Report());
            string line;
            while ((line = System.Console.ReadLine()) != null)
                System.Console.WriteLine(world.Run(line) ? world.Report() : World.Help);
        }
    }
}
