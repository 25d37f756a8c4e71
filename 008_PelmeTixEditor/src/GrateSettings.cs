namespace PelmeTix.Editor;
