namespace BelveTo.Core;
