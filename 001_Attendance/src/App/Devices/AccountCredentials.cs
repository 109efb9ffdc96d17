/*
 * ToString shows only the account, leaving the refresh token out.
 */
namespace App.Devices;

public sealed record class AccountCredentials(string Account = "", string RefreshToken = "")
{
    public override string ToString()
    {
        return Account;
    }
}
