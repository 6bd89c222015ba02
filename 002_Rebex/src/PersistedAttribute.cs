// The web part's name for the server's field marker: one attribute under two names.
global using PersistedAttribute = SensitiveAttribute;
