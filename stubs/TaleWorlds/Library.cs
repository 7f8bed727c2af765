// Stands in for the game: TaleWorlds.Library, only the members the CustomTroop mod calls.
using System;
using System.Collections.Generic;

namespace TaleWorlds.Library
{
    public struct Color
    {
        public float Red, Green, Blue, Alpha;

        public Color(float red, float green, float blue, float alpha = 1f)
        {
            Red = red;
            Green = green;
            Blue = blue;
            Alpha = alpha;
        }
    }

    public class MBList<T> : List<T>
    {
        public MBList() { }

        public MBList(IEnumerable<T> collection) : base(collection) { }
    }

    public class InformationMessage
    {
        public string Information { get; }
        public Color Color { get; }

        public InformationMessage(string information) : this(information, new Color(1f, 1f, 1f)) { }

        public InformationMessage(string information, Color color)
        {
            Information = information;
            Color = color;
        }
    }

    public class InquiryData
    {
        internal readonly string Title, Text, AffirmativeText, NegativeText;
        internal readonly bool IsAffirmativeShown, IsNegativeShown;
        internal readonly Action AffirmativeAction, NegativeAction;

        public InquiryData(string titleText, string text, bool isAffirmativeOptionShown, bool isNegativeOptionShown, string affirmativeText, string negativeText, Action affirmativeAction, Action negativeAction, string soundEventPath = "")
        {
            Title = titleText;
            Text = text;
            IsAffirmativeShown = isAffirmativeOptionShown;
            IsNegativeShown = isNegativeOptionShown;
            AffirmativeText = affirmativeText;
            NegativeText = negativeText;
            AffirmativeAction = affirmativeAction;
            NegativeAction = negativeAction;
        }
    }

    public class TextInquiryData
    {
        internal readonly string Title, Text;
        internal readonly Action<string> AffirmativeAction;
        internal readonly Action NegativeAction;

        public TextInquiryData(string titleText, string text, bool isAffirmativeOptionShown, bool isNegativeOptionShown, string affirmativeText, string negativeText, Action<string> affirmativeAction, Action negativeAction)
        {
            Title = titleText;
            Text = text;
            AffirmativeAction = affirmativeAction;
            NegativeAction = negativeAction;
        }
    }

    /// <summary>
    /// Hands messages to the game's output and keeps the one inquiry that waits for an answer.
    /// </summary>
    public static class InformationManager
    {
        internal static Action<string> Output = _ => { };
        internal static object ShownInquiry;

        /// <summary>
        /// This stub sends only the text to the output and drops the color, unlike the game, which
        /// shows the message in its color.
        /// </summary>
        public static void DisplayMessage(InformationMessage message) => Output(message.Information);

        /// <summary>
        /// An inquiry with both buttons waits for an answer; one with a single button only shows
        /// its text.
        /// </summary>
        public static void ShowInquiry(InquiryData data, bool pauseGameActiveState = false)
        {
            if (data.IsAffirmativeShown && data.IsNegativeShown)
            {
                ShownInquiry = data;
                return;
            }
            Output(data.Title + "\n" + data.Text);
            // Unless both buttons are shown, this stub runs the affirmative action at once, unlike
            // the game, which waits for the player to press a button.
            data.AffirmativeAction?.Invoke();
        }

        public static void ShowTextInquiry(TextInquiryData data, bool pauseGameActiveState = false) => ShownInquiry = data;

        public static void HideInquiry() => ShownInquiry = null;
    }
}
