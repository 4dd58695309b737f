// The start: does the host's part (a later issue builds the scene and reads commands).
public static class Program
{
    public static int Main(string[] args) => 0;
}
