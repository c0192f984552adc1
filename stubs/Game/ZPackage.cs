// Stands in for the game's class ZPackage: a package of values written and read back in order (saves, network
// messages).
using System.Collections.Generic;

public class ZPackage
{
    private readonly List<object> m_values = new List<object>();
    private int m_read;

    public void Write(int value) => m_values.Add(value);

    public void Write(string value) => m_values.Add(value);

    public int ReadInt() => (int)m_values[m_read++];

    public string ReadString() => (string)m_values[m_read++];
}
