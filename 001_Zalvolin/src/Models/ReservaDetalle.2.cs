namespace Zalvolin.Models;
