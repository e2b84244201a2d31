/*
 * STAND-IN (Linux build only) for WPF's UI Automation client (System.Windows.Automation) as the
 * taskbar code calls it. The descendants of any window are the description file's lines
 *   element <automation id> <class name> <button|-> <left> <top> <right> <bottom>
 * in screen pixels, in order. Only the members TaskbarAccessibility calls are here.
 */
using Reprise.Stubs;

namespace System.Windows
{
    public readonly record struct Rect(double Left, double Top, double Width, double Height)
    {
        public double Right => Left + Width;

        public double Bottom => Top + Height;

        public bool IsEmpty => Width < 0;
    }
}

namespace System.Windows.Automation
{
    public enum TreeScope { Element = 1, Children = 2, Descendants = 4 }

    public sealed class AutomationProperty(string name)
    {
        public string Name => name;
    }

    public sealed class ControlType
    {
        public static readonly ControlType Button = new();
        public static readonly ControlType Custom = new();
    }

    public class Condition
    {
        public static readonly Condition TrueCondition = new();
    }

    public sealed class ElementNotAvailableException(string message) : Exception(message);

    public sealed class CacheRequest
    {
        /// <summary>
        /// The requested properties are ignored and Activate pushes nothing. In UI Automation, an
        /// active CacheRequest decides what later Find calls fill into Cached.
        /// </summary>
        public void Add(AutomationProperty property)
        {
        }

        public IDisposable Activate() => new MemoryStream();
    }

    public sealed class AutomationElementCollection(IReadOnlyList<AutomationElement> elements)
    {
        public int Count => elements.Count;

        public AutomationElement this[int index] => elements[index];
    }

    public sealed class AutomationElement
    {
        public static readonly AutomationProperty AutomationIdProperty = new("AutomationId");
        public static readonly AutomationProperty ClassNameProperty = new("ClassName");
        public static readonly AutomationProperty BoundingRectangleProperty = new("BoundingRectangle");
        public static readonly AutomationProperty ControlTypeProperty = new("ControlType");
        public static readonly AutomationProperty IsOffscreenProperty = new("IsOffscreen");

        private AutomationElement(AutomationElementInformation cached) => Cached = cached;

        public AutomationElementInformation Cached { get; }

        public static AutomationElement FromHandle(nint hwnd) => hwnd == 0
            ? throw new ElementNotAvailableException("No window.")
            : new(new("", "", ControlType.Custom, default, false));

        /// <summary>
        /// Scope and condition are ignored, and every element yields the same list. UI Automation
        /// filters by both and searches only below the element it is called on.
        /// </summary>
        public AutomationElementCollection FindAll(TreeScope scope, Condition condition) =>
            new([.. StubDescription.Lines("element", 7).Where(line => line.Length == 7).Select(line =>
            {
                var edges = line[3..].Select(value => double.Parse(value, Globalization.CultureInfo.InvariantCulture)).ToArray();
                return new AutomationElement(new(line[0], line[1],
                    line[2] == "button" ? ControlType.Button : ControlType.Custom,
                    new(edges[0], edges[1], edges[2] - edges[0], edges[3] - edges[1]), false));
            })]);
    }

    public readonly record struct AutomationElementInformation(
        string AutomationId,
        string ClassName,
        ControlType ControlType,
        Rect BoundingRectangle,
        bool IsOffscreen);
}
