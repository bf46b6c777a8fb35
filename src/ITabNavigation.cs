namespace DocumentationDownloadTool
{
    /// <summary>
    /// Moves a wizard between its pages
    /// </summary>
    public interface ITabNavigation
    {
        void MoveNext();

        void MovePrevious();
    }
}
