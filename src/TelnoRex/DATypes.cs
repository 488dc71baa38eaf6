/*
 * Declares enumerations for function result kinds, report formats, object kinds, chart kinds,
 * action kinds and OpenAI engine choices.
 */
namespace TelnoRex
{
    #region Enums

    public enum LantadexFunctionResultType
    {
        Message,
        Data,
        Map,
        Browse
    }

    public enum LantadexReportType
    {
        /// <summary>
        /// Html starts at 1, so Images is 2 and Pdf is 3; no member is 0, so a default-initialised
        /// value matches no named member.
        /// </summary>
        Html = 1,
        Images,
        Pdf
    }

    public enum LantadexObjectType
    {
        DataEntry,
        Report,
        Function,
        Dashboard
    }

    public enum LantadexChartType
    {
        /// <summary>
        /// None is 0, so it is the default value.
        /// </summary>
        None,
        Bar,
        Pie,
        Line
    }

    public enum LantadexActionType
    {
        Child,
        CustomButton
    }

    public enum LantadexOpenAiEngine
    {
        Davinci,
        GPT,
        DALLE
    }

    #endregion Enums
}
