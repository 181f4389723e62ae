/*
 * Defines a fixed set of named node kinds, with no explicit values.
 */
namespace ZenveMex.Scraping
{
    public enum DeltaNodeType
    {
        /// <summary>
        /// Values are implicit and follow declaration order, from updatePanel as 0 to focus as 20,
        /// so inserting or reordering members renumbers the later ones.
        /// </summary>
        updatePanel,
        hiddenField,
        arrayDeclaration,
        scriptBlock,
        scriptStartupBlock,
        expando,
        onSubmit,
        asyncPostBackControlIDs,
        postBackControlIDs,
        updatePanelIDs,
        asyncPostBackTimeout,
        childUpdatePanelIDs,
        panelsToRefreshIDs,
        formAction,
        dataItem,
        dataItemJson,
        scriptDispose,
        pageRedirect,
        error,
        pageTitle,
        focus
    }
}
