// Added before every page of the drawing site: the document fills the window, with no margin, as it is resized.
(function () {
    var sheet = new CSSStyleSheet();
    sheet.replaceSync("html, body { margin: 0; width: 100%; height: 100%; }");
    document.adoptedStyleSheets = document.adoptedStyleSheets.concat(sheet);
})();
