namespace DorteTo.Word.Host
{
    internal sealed partial class DocumentController
    {
        /// <summary>
        /// Adds a field at range through late binding, then replaces its initial code with the
        /// given code.
        /// </summary>
        private static object CreateField(object range, string code)
        {
            dynamic field = ((dynamic)range).Fields.Add(range, 35, "\u0022DorteTo\u0022", false);
            // The given code is padded with one space on each side.
            field.Code.Text = " " + code + " ";
            return field;
        }
    }
}
