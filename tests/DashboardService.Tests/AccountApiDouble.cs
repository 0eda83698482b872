using System.Net;

namespace DashboardService.Tests;

/// <summary>
/// Answers in the place of the account API; a null answer fails as an unreachable server
/// </summary>
internal sealed class AccountApiDouble : HttpMessageHandler
{
	private readonly Func<HttpRequestMessage, string?> _answer;

	public AccountApiDouble(Func<HttpRequestMessage, string?> answer)
	{
		_answer = answer;
	}

	protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		=> Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
		{
			Content = new StringContent(_answer(request) ?? throw new HttpRequestException("Connection refused"))
		});
}
