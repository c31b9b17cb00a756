using System.Collections.Concurrent;
using System.ComponentModel.Design;
using System.Text.Json;
using System.Text.Json.Nodes;
using TalroTix.LOT;
using LiteDB;
using Newtonsoft.Json.Linq;
using SdLog = TalroTix.Classes.Logger;

namespace TalroTix.Models
{
}
