/*
 * Builds rich text line by line from plain strings, using a temporary Rhino TextEntity to convert
 * each string and appending its RichText to an accumulating entity.
 */
namespace Telletra.Util
{
    using Rhino.Geometry;

    internal class RtfBuilder
    {
        private TextEntity _result = new TextEntity();

        /// <summary>
        /// Counts calls to Append and AppendBold, not line breaks inside the text passed in.
        /// </summary>
        public int numberOfLines;

        /// <summary>
        /// Bold is set on the temporary entity, and only its RichText is carried over.
        /// </summary>
        public void AppendBold(string text)
        {
            TextEntity temp = new TextEntity();
            temp.PlainText = text;
            temp.SetBold(true);

            numberOfLines++;
            _result.RichText += temp.RichText;
        }

        public void Append(string text)
        {
            TextEntity temp = new TextEntity();
            temp.PlainText = text;

            numberOfLines++;
            _result.RichText += temp.RichText;
        }

        public string ToRtf()
        {
            return _result.RichText;
        }
    }
}
