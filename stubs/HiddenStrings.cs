// Stand-in for the helpers that hide the code's own strings and constants. It decodes nothing and
// holds no text: a string is a token made from its id, a constant is its id.
public static class EmbeddedStringStore
{
    public static string LookupString(int id)
    {
        return "S" + id;
    }
}

public static class ConstantLookup
{
    public static int he(int id)
    {
        return id;
    }
}
