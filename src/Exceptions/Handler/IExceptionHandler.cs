using telmeRex.ServicePlatform.Exceptions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc.Abstractions;

namespace telmeRex.ServicePlatform.Exceptions.Handler;
